/*
 * Maps entry states to and from lowercase wire strings and ranks them for merging: Wire throws on
 * an undefined value, while FromWire returns null for null or unknown text so parsers can reject
 * the entry.
 */
using System;

namespace Garvora.Sync;

public static class LanEntryStates
{
    public static string Wire(this LanEntryState s) => s switch
    {
        LanEntryState.Open => "open",
        LanEntryState.Applied => "applied",
        LanEntryState.Rejected => "rejected",
        _ => throw new ArgumentOutOfRangeException(nameof(s)),
    };

    public static LanEntryState? FromWire(string? s) => s switch
    {
        "open" => LanEntryState.Open,
        "applied" => LanEntryState.Applied,
        "rejected" => LanEntryState.Rejected,
        _ => null,
    };

    /// <summary>Open ranks below both terminal states.</summary>
    internal static int Rank(this LanEntryState s) => s != LanEntryState.Open ? 1 : 0;
}
