namespace Garvora.Tsd.Cells;

/// <summary>
/// How one cells intake should be reported: the device feedback class + the message to surface,
/// with optional message arguments.
/// </summary>
public sealed record CellsOutcome(TsdScanEventClass Feedback, CellsMsg Msg, IReadOnlyDictionary<string, string>? Args = null)
{
    /// <summary>
    /// A missing argument map reads as empty, and Arg returns an empty string for an absent key
    /// rather than null.
    /// </summary>
    public IReadOnlyDictionary<string, string> ArgMap => Args ?? new Dictionary<string, string>();
    public string Arg(string key) => ArgMap.GetValueOrDefault(key) ?? "";
}
