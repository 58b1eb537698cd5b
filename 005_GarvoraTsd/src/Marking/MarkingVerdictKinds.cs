namespace Garvora.Tsd.Marking;

public static class MarkingVerdictKinds
{
    /// <summary>
    /// Ok and Incomplete never block; every other kind does.
    /// </summary>
    public static bool Block(this MarkingVerdictKind k) => k is not (MarkingVerdictKind.Ok or MarkingVerdictKind.Incomplete);

    /// <summary>Класс события журнала по виду вердикта.</summary>
    public static TsdScanEventClass Event(this MarkingVerdictKind k) => k switch
    {
        MarkingVerdictKind.Ok => TsdScanEventClass.Ok,
        MarkingVerdictKind.Incomplete => TsdScanEventClass.MarkingIncomplete,
        MarkingVerdictKind.NotInUpd => TsdScanEventClass.MarkingWrong,
        _ => TsdScanEventClass.MarkingTaken,
    };
}
