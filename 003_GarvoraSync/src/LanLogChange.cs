namespace Garvora.Sync;

/// <summary>
/// One element an <see cref="LanLog.UpsertAll"/> transaction persisted:
/// the stored <see cref="Entry"/>, whether it was new to this node
/// (<see cref="IsNew"/>), and the lseq it is persisted under
/// (<see cref="Lseq"/>; null while following).
/// </summary>
public sealed record LanLogChange(LanEntry Entry, bool IsNew, long? Lseq);
