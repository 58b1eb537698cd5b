namespace Garvora.Pos.Taking;

/// <summary>One line that can be moved: the outbox line id, name,
/// quantity, and whether it has already been sent to the kitchen.</summary>
public sealed record MovableLine(string LineId, string Name, double Quantity, bool Sent);

/// <summary>
/// What a move carries: every row in the source bill's current order
/// (so old lines can ride along with a full-bill move too) and the
/// merge block to recreate when the source is a merged bill.
/// </summary>
public sealed record MoveSource(
    IReadOnlyList<MovableLine> Lines,
    MergeBlock? Block);
