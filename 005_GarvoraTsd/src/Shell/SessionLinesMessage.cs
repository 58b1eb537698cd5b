namespace Garvora.Tsd.Shell;

/// <summary>
/// What a session screen wants said when its table refreshes — its kind, an optional
/// argument and whether it is an error.
/// </summary>
public sealed record SessionLinesMessage(
    SessionLinesMessageKind Kind, string? Arg = null, bool Error = false);
