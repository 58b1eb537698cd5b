namespace Garvora.Tsd.Marking;

public static class MarkingVerdictKinds
{
    /// <summary>
    /// Ok and Incomplete are not in this set, so they never block; every other kind listed here
    /// does.
    /// </summary>
    public static bool Block(this MarkingVerdictKind k) => k is
        MarkingVerdictKind.Duplicate or MarkingVerdictKind.NotInUpd or
        MarkingVerdictKind.NotFound or MarkingVerdictKind.Blocked;

    /// <summary>Класс события журнала по виду вердикта.</summary>
    public static TsdScanEventClass Event(this MarkingVerdictKind k) => k switch
    {
        MarkingVerdictKind.Ok => TsdScanEventClass.Ok,
        MarkingVerdictKind.Incomplete => TsdScanEventClass.MarkingIncomplete,
        MarkingVerdictKind.NotInUpd => TsdScanEventClass.MarkingWrong,
        _ => TsdScanEventClass.MarkingTaken,
    };
}
