/*
 * Converts scan event classes to and from short hyphenated wire strings through one shared table,
 * so both directions always agree.
 */
namespace Garvora.Scan.Feedback;

public static class ScanEventClasses
{
    private static readonly (ScanEventClass C, string Wire)[] Wires =
    [
        (ScanEventClass.Ok, "ok"),
        (ScanEventClass.Duplicate, "duplicate"),
        (ScanEventClass.NotFound, "not-found"),
        (ScanEventClass.Extra, "extra"),
        (ScanEventClass.OverPlan, "over-plan"),
        (ScanEventClass.MarkingWrong, "marking-wrong"),
        (ScanEventClass.MarkingTaken, "marking-taken"),
        (ScanEventClass.MarkingIncomplete, "marking-incomplete"),
        (ScanEventClass.CellWrong, "cell-wrong"),
        (ScanEventClass.CellRequired, "cell-required"),
        (ScanEventClass.BatchRequired, "batch-required"),
        (ScanEventClass.Expired, "expired"),
        (ScanEventClass.Fefo, "fefo"),
        (ScanEventClass.Blocked, "blocked")
    ];

    /// <summary>
    /// Linear search; First throws InvalidOperationException for a class with no row in the table.
    /// </summary>
    public static string Wire(this ScanEventClass c) => Wires.First(x => x.C == c).Wire;

    /// <summary>
    /// Matches case-sensitively and exactly, so "OK" or " ok" returns null, as do null and unknown
    /// strings.
    /// </summary>
    public static ScanEventClass? FromWire(string? s)
    {
        foreach (var (c, w) in Wires)
            if (w == s)
                return c;
        return null;
    }
}
