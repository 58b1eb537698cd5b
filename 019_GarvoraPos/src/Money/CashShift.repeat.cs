using System.Globalization;
using Garvora.Orders;

namespace Garvora.Pos.Money;

/// <summary>A register movement's kind — cash in, cash out, or a safe drop (a cash removal).</summary>
public enum CashMovementType { PayIn, PayOut, Drop }

/// <summary>How a counted count compares to plan — even, short, or over.</summary>
public enum DiscrepancyKind { Even, Short, Over }

/// <summary>The gap between counted cash and the expected count. <c>Signed</c> is counted −
/// expected (negative when short); <c>Amount</c> is its magnitude; <c>Kind</c> buckets Over / Even / Short.</summary>
public sealed record ShiftDiscrepancy(DiscrepancyKind Kind, double Signed, double Amount);

/// <summary>Amount parsing and the expected-cash / discrepancy arithmetic — the money rules both the
/// close-shift line (Store) and the in-shift menu (POS) rely on, kept pure so the rounding can't drift.</summary>
public static class CashShiftMath
{
    public static double Round2(double value)
    {
        // NaN and infinities pass through unchanged, so callers must still check finiteness;
        // scaling them would only produce more non-finite values.
        if (!double.IsFinite(value)) return value;
        double scaled = value * 100;
        // Rounds half away from zero on both sides: 2.345 scales to 234.5 and becomes 2.35, while
        // -2.345 becomes -2.35 rather than -2.34 as a plain Floor(x + 0.5) would give.
        double rounded = (scaled < 0 ? -Math.Floor(-scaled + 0.5) : Math.Floor(scaled + 0.5)) / 100;
        // A tiny negative such as -0.001 rounds to -0, which compares equal to 0 but can format as
        // "-0.00"; returning literal 0 normalises it.
        return rounded != 0 ? rounded : 0;
    }

    /// <summary>Expected cash in the drawer: <c>opening + cash sales + pay-ins − pay-outs − drops</c>,
    /// rounded. Cash sales are the net cash total — pending payments don't move the drawer.</summary>
    public static double ExpectedCash(double openingFloat, double cashSales, double payIn, double payOut, double drops)
        => Round2(openingFloat + cashSales + payIn - payOut - drops);

    /// <summary>The expected cash of a shift's figures.</summary>
    public static double ExpectedCashOf(CashReport report)
    {
        // Uses the net cash total, so pending payments never move the expected drawer figure.
        return ExpectedCash(report.OpeningFloat, report.Cash.Total, report.PayIn, report.PayOut, report.Drops);
    }

    /// <summary>The shift's net sales under the register's view — gross minus tax. Returns <c>null</c>
    /// when sales are hidden (blind) or there's no tax to take off.</summary>
    public static double? NetSales(CashReport report)
    {
        // A missing tax breakdown counts as zero tax, which makes net sales null below rather than
        // equal to gross.
        double tax = report.Tax?.Total ?? 0;
        // The test !(tax > 0) also returns null when tax is NaN or negative, not only when it is
        // zero.
        return report.Blind || !(tax > 0) ? null : Round2(report.GrossSales - tax);
    }

    /// <summary>Classify the gap between a counted cash figure and the expected count: 0 ⇒ Even, negative
    /// ⇒ Short, positive ⇒ Over; <c>Amount</c> is the absolute gap.</summary>
    public static ShiftDiscrepancy Discrepancy(double countedCash, double expectedCash)
    {
        // Rounding before classifying keeps binary noise from counting as a gap. For example,
        // 100.10 counted against 100.1 expected may differ by about 1e-14, which rounds to 0 and
        // is treated as Even.
        double signed = Round2(countedCash - expectedCash);
        DiscrepancyKind kind = signed == 0 ? DiscrepancyKind.Even
            : signed < 0 ? DiscrepancyKind.Short : DiscrepancyKind.Over;
        // Amount is already rounded because it comes from Signed, so a short of -3.5 gives Amount
        // 3.5 with Kind Short.
        return new ShiftDiscrepancy(kind, signed, Math.Abs(signed));
    }

    /// <summary>Parse a typed amount (a counted total, an opening float, a movement amount), tolerating a
    /// comma decimal separator. Null / empty input, or a non-finite value, is <c>null</c>.</summary>
    public static double? ParseAmount(string? input)
    {
        // Every comma becomes a dot, so "12,50" parses as 12.5. A grouped value such as "1,234.5"
        // becomes "1.234.5", which fails to parse and returns null.
        string text = (input ?? "").Trim().Replace(',', '.');
        if (text.Length == 0) return null;
        // Parsing uses the invariant culture, so the device locale never changes how the dot is
        // read. TryParse can still yield infinity for an out-of-range value such as "1e400", and
        // the finiteness check rejects it.
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) && double.IsFinite(value) ? value : null;
    }

    /// <summary>Parse the opening-float field: blank ⇒ <c>0</c> (the field's value stands in for "no float");
    /// otherwise a valid, non-negative number, else <c>null</c>.</summary>
    public static double? ParseOpeningFloat(string? input)
    {
        // A blank field means no float and returns 0, whereas ParseAmount would return null for
        // the same input. Checking blank here first keeps an empty opening field valid.
        string text = (input ?? "").Trim();
        if (text.Length == 0) return 0;
        // Zero is an allowed float, but a negative value or unparseable text returns null.
        return ParseAmount(text) is { } value && value >= 0 ? value : null;
    }

    /// <summary>Parse the counted-cash field: a valid number that is <em>not</em> negative, else <c>null</c>
    /// (empty or negative counted cash isn't recordable).</summary>
    public static double? ParseCountedCash(string? input)
        => ParseAmount(input) is { } value && value >= 0 ? value : null;

    /// <summary>Parse a pay-in / pay-out / drop amount: a valid number that is <em>strictly positive</em>, else
    /// <c>null</c> (zero and negative amounts aren't recordable; the direction is the type, not the sign).</summary>
    public static double? ParseMovementAmount(string? input)
        => ParseAmount(input) is { } value && value > 0 ? value : null;

    /// <summary>Movement direction as a sign on cash in the drawer: <c>+1</c> for a pay-in, <c>-1</c> for
    /// a pay-out or a drop.</summary>
    public static int MovementSign(CashMovementType type) => type == CashMovementType.PayIn ? 1 : -1;
}

/// <summary>Which report the report view renders — the shift's X tape or its stored Z close.</summary>
public enum ReportKind { X, Z }

/// <summary>The shift report currently shown: its figures, which report they are (X tape vs. Z close),
/// and whether it's a provisional X being tried (rendered locally, awaiting Discard or Keep).</summary>
public sealed record ReportView(CashReport Report, ReportKind Kind, bool Provisional = false);

