namespace Garvora.Pos.Money;

/// <summary>Sale-7 shift cash chip. Expected-in-drawer = the opening float + movements with no applicable
/// report; with one, its expectedCash + the movements not already counted in the report's pay-in/pay-out/drops.
/// Blind reports or the local eye toggle show a masked "•••".</summary>
public sealed class ShiftDrawerChip
{
    /// <summary>Drawer movements that reach the deposit — pay-outs and drops leave it.</summary>
    public static double MovementsNet(CashShiftRecord shift)
    {
        double sum = 0;
        foreach (var m in shift.Movements)
            sum += m.Type switch { "pay_in" => m.Amount, "pay_out" or "drop" => -m.Amount, _ => 0 };
        // The sum is rounded once, after all movements, not per movement.
        return CashShiftMath.Round2(sum);
    }

    /// <summary>A report applies only while it's this OPEN shift — a
    /// closed report can't be a deposit base for a still-open shift.</summary>
    public static bool SameShift(CashShiftRecord shift, CashReport report) =>
        report.ShiftId.Length > 0 && (report.ShiftId == shift.Id ||
            (shift.OpId != null && report.ShiftId == "local-" + shift.OpId)) &&
        report.ClosedAt == null;

    /// <summary>Caches the base per shift so a transient error keeps showing the last
    /// good deposit.</summary>
    public void RememberBase(CashShiftRecord shift, CashReport? report)
    {
        // A null or non-applying report leaves the cache untouched, so the last good base stays.
        if (report != null && SameShift(shift, report)) _bases[shift.Id] = report;
    }

    /// <summary>
    /// A cached report is rechecked against the shift it is looked up with.
    /// </summary>
    public CashReport? BaseFor(CashShiftRecord shift) =>
        _bases.TryGetValue(shift.Id, out var r) && SameShift(shift, r) ? r : null;

    /// <summary>The chip's deposit number:
    /// float + the in/out net with no applicable report; with one,
    /// expectedCash + the movements not yet included in the report (no double count).</summary>
    public static double Amount(CashShiftRecord shift, CashReport? baseReport)
    {
        double movementsNet = MovementsNet(shift);
        // A blind report also falls back to float plus movements.
        if (baseReport == null || !SameShift(shift, baseReport) || baseReport.Blind)
            return CashShiftMath.Round2(shift.OpeningFloat + movementsNet);
        // Subtracting the report's own net avoids counting its movements twice. Example:
        // expectedCash 500 with report payIn 50, payOut 20 and drops 10 (net 20), and a current
        // net of 35, gives 500 + 35 − 20 = 515.
        return CashShiftMath.Round2(baseReport.ExpectedCash + movementsNet - (baseReport.PayIn - baseReport.PayOut - baseReport.Drops));
    }

    /// <summary>Binding "mask": server blind flag OR the manager's local eye toggle.</summary>
    public static bool ShowsAmount(CashReport? baseReport, bool localBlind) =>
        !localBlind && baseReport?.Blind != true;

    /// <summary>
    /// When masked, the price formatter is never called.
    /// </summary>
    public static string AmountText(CashShiftRecord shift, CashReport? baseReport, bool localBlind, Func<double, string> price) =>
        ShowsAmount(baseReport, localBlind) ? price(Amount(shift, baseReport)) : Hidden;

    /// <summary>Shown in place of a hidden amount.</summary>
    public const string Hidden = "•••";

    /// <summary>
    /// Keyed by shift id. Nothing shown here removes entries.
    /// </summary>
    readonly Dictionary<string, CashReport> _bases = new();
}
