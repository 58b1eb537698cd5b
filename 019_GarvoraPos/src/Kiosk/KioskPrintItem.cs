namespace Garvora.Pos.Kiosk;

/// <summary>
/// Одна позиция слипа.
/// </summary>
public sealed record KioskPrintItem(
    string Name,
    double Qty       = 1,
    double LineTotal = 0,
    string? Options  = null);
