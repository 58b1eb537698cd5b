namespace Garvora.Business.Menu;

/// <summary>Срок стоп-листа: до завтра, до конца дня, до отмены</summary>
public enum StopTerm
{
    Tomorrow,
    EndOfDay,
    UntilCancel,
}

public static class StopTerms
{
    /// <summary>
    /// Any value other than EndOfDay or UntilCancel is written as "tomorrow".
    /// </summary>
    public static string Wire(this StopTerm t) => t switch
    {
        StopTerm.EndOfDay => "eod",
        StopTerm.UntilCancel => "open",
        _ => "tomorrow",
    };

    /// <summary>
    /// An unknown wire string reads as Tomorrow, so the three members round-trip.
    /// </summary>
    public static StopTerm FromWire(string s) => All.FirstOrDefault(t => t.Wire() == s, StopTerm.Tomorrow);

    public static readonly IReadOnlyList<StopTerm> All =
    [
        StopTerm.Tomorrow, StopTerm.EndOfDay, StopTerm.UntilCancel,
    ];
}

/// <summary>
/// Стоп-лист позиции: охват и срок возврата
/// </summary>
public sealed record StopState(StopScope Scope, string? Until);
