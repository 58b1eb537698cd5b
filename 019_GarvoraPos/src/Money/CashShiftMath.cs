using System.Globalization;

namespace Garvora.Pos.Money;

/// A shift close's over/short: Signed > 0 over, < 0 short, = 0 even; Amount = |Signed|.
public sealed record ShiftDiscrepancy(DiscrepancyKind Kind, double Signed, double Amount);

/// Cash-shift arithmetic + blind-close rules. Pure everywhere.
public static class CashShiftMath
{
    /// Round to 2 decimals (HALF_UP away from zero via sign-folded floor(|x| + 0.5)) + folds -0 to +0.
    public static double Round2(double value)
    {
        // NaN and ±Infinity are returned as given, so callers must still check finiteness.
        if (!double.IsFinite(value)) return value; // NaN / ±Infinity flow through unchanged (never -0).
        var factor = 100.0;
        double scaled = value * factor;
        // Ties round away from zero: 0.125 → 12.5 → 0.13, and −0.125 → −0.13.
        var rounded = ((scaled < 0 ? -Math.Floor(-scaled + 0.5) : Math.Floor(scaled + 0.5)) / factor);
        // −0.001 scales to −0.1 and rounds to −0; folding keeps it from showing as "-0.00".
        return rounded == 0 ? 0 : rounded; // fold -0 → +0.
    }

    /// Expected drawer cash: float + cash sales + pay-ins − pay-outs − drops, rounded.
    public static double ExpectedCash(double openingFloat, double cashSales, double payIn, double payOut, double drops)
        => Round2(openingFloat + cashSales + payIn - payOut - drops);

    /// Expected cash of a report — its stamped inputs through <see cref="ExpectedCash"/>.
    public static double ExpectedCashOf(CashReport report)
        => ExpectedCash(report.OpeningFloat, report.Cash.Total, report.PayIn, report.PayOut, report.Drops);

    /// Pre-tax sales (gross − tax.total) iff tax.total > 0 AND the report is not blind; otherwise null.
    public static double? NetSales(CashReport report)
    {
        double taxTotal = report.Tax?.Total ?? 0;
        // A missing tax block counts as 0, and the negated test also yields null when the tax
        // total is NaN.
        return report.Blind || !(taxTotal > 0) ? null : Round2(report.GrossSales - taxTotal);
    }

    /// counted − expected, rounded; exact comparison against zero (no tolerance).
    public static ShiftDiscrepancy Discrepancy(double countedCash, double expectedCash)
    {
        // Rounding before the compare turns float noise into Exact: counted 100 against expected
        // 100.004 gives −0.004, which rounds to 0.
        double signed = Round2(countedCash - expectedCash);
        DiscrepancyKind kind = signed == 0 ? DiscrepancyKind.Exact : signed < 0 ? DiscrepancyKind.Shortage : DiscrepancyKind.Overage;
        return new(kind, signed, Math.Abs(signed));
    }

    /// Empty → null; comma read as decimal point; finite Double.TryParse(Trim, Float, Invariant); "" + "  " treated as empty; keeps free precision.
    public static double? ParseAmount(string? input)
    {
        // "1,50" becomes 1.5, but "1,000.50" becomes "1.000.50" and fails to parse, returning
        // null.
        var text = (input ?? "").Trim().Replace(',', '.');
        if (text.Length == 0) return null;
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)) return null;
        // Overflowing input such as "1e400" parses as Infinity and is rejected here.
        return double.IsFinite(number) ? number : null; // Infinity/NaN counts as non-finite (never posts).
    }

    /// Opening-float field — blank silently counts as 0; negative/invalid null.
    public static double? ParseOpeningFloat(string? input)
    {
        var text = (input ?? "").Trim();
        // Blank is checked first because ParseAmount would return null for it.
        if (text.Length == 0) return 0;
        var number = ParseAmount(text);
        return number is { } value && value >= 0 ? value : null;
    }

    /// Counted-cash field — negative/invalid/empty null.
    public static double? ParseCountedCash(string? input)
    {
        var number = ParseAmount(input);
        return number is { } value && value >= 0 ? value : null;
    }

    /// Movement amount — strictly positive only; 0/negative null.
    public static double? ParseMovementAmount(string? input)
    {
        var number = ParseAmount(input);
        // Zero is rejected here, unlike counted cash, where "0" is valid.
        return number is { } value && value > 0 ? value : null;
    }

    /// pay_in +1 else −1.
    public static int MovementSign(CashMovementType type) => type == CashMovementType.PayIn ? 1 : -1;

    /// <summary>
    /// Managers always see full figures; only non-managers are blinded, and only when blind close
    /// is on.
    /// </summary>
    public static bool ProvisionalBlind(bool blindShiftClose, bool isManager) => blindShiftClose && !isManager;

    /// Masked copy: Cash = { count, total 0 }; ExpectedCash/GrossSales 0; Companion/Tax/CountedCash/Discrepancy null.
    public static CashReport BlindReport(CashReport report) => report with
    {
        Blind = true,
        ExpectedCash = 0,
        Cash = new MethodAgg(report.Cash.Count, 0),
        GrossSales = 0,
        Companion = null,
        Tax = null,
        CountedCash = null,
        Discrepancy = null,
    };

    /// SeenBy: identity when report.Blind OR !provisional OR !ProvisionalBlind; else masked copy.
    public static CashReport SeenBy(CashReport report, bool provisional, bool blindShiftClose, bool isManager)
        => !provisional || report.Blind || !ProvisionalBlind(blindShiftClose, isManager) ? report : BlindReport(report);
}
