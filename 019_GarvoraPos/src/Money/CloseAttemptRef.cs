namespace Garvora.Pos.Money;

/// <summary>
/// The counted/expected/discrepancy triple of <b>that</b> shift's closeAttempt. Three
/// numbers and a timestamp, nothing else: no cashierId, no movement refs. The device never
/// learns who else moved the drawer.
/// </summary>
public sealed record CloseAttemptRef(double Counted, double? Expected = null,
    double? Discrepancy = null, string? At = null);
