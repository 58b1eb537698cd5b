using System.Globalization;
using System.Text.RegularExpressions;

namespace Garvora.Pos.Taking;

/// <summary>
/// The cashier's line-quantity discount — «2 бургера по цене 1» (the industry
/// multiplier button): keyed as the quantity it buys (2..99), it discounts the
/// SELECTED line so its charged quantity becomes
/// <c>ceil(qty / N)</c> — 10 "по 3" → 4 lines at the
/// unchanged unit price. Sibling of <see cref="PosRefund" />/
/// <see cref="PosLineDiscount" />: pure whole-number arithmetic (money never
/// rides a float).
/// </summary>
public static partial class PosQtyMultiplier
{
    /// <summary>The largest supported multiplier (a menu pad's two-digit
    /// key).</summary>
    public const int Max = 99;

    /// <summary>The largest supported LINE quantity — the typed sheet caps
    /// line qty at three digits.</summary>
    public const int LineMax = 999;

    /// <summary>The preset chips the «× Кол-во» field offers — industry
    /// multiplier defaults; <see cref="Max"/> stays for typed entry.</summary>
    public static IReadOnlyList<int> Presets { get; } = [2, 3, 4, 5, 6, 10];

    /// <summary>One or two digits, no sign/decimal.</summary>
    [GeneratedRegex(@"^\d{1,2}$")]
    private static partial Regex TwoDigits();

    /// <summary>One to three digits, no sign/decimal — the line-quantity
    /// shape.</summary>
    [GeneratedRegex(@"^\d{1,3}$")]
    private static partial Regex ThreeDigits();

    /// <summary>The multiplier a cashier typed (free text, trimmed) →
    /// <c>2..99</c>, or null for anything else — empty, "0"/"1" (no
    /// discount), symbols, "3.5", a three-digit "100", or a negative.</summary>
    public static int? Parse(string? raw)
    {
        // Null is treated as empty, which fails the digit pattern.
        string t = (raw ?? "").Trim();
        // Signs, decimals, spaces inside the text and three or more digits are rejected before
        // int.Parse runs.
        if (!TwoDigits().IsMatch(t))
        {
            return null;
        }
        int n = int.Parse(t, CultureInfo.InvariantCulture);
        // "0", "1" and "01" fall below 2 and return null. A leading zero is otherwise fine, so
        // "05" gives 5.
        return n is >= 2 and <= Max ? n : null;
    }

    /// <summary>The LINE QUANTITY a cashier typed (free text, trimmed) →
    /// <c>1..999</c>, or null for anything else — empty, "0", symbols,
    /// "3.5", four digits, negative.</summary>
    public static int? ParseLine(string? raw)
    {
        // Null is treated as empty, which fails the digit pattern.
        string t = (raw ?? "").Trim();
        if (!ThreeDigits().IsMatch(t))
        {
            return null;
        }
        int n = int.Parse(t, CultureInfo.InvariantCulture);
        // "0" and "000" return null. "007" parses as 7, and four or more digits never reach this
        // check.
        return n is >= 1 and <= LineMax ? n : null;
    }

    /// <summary>The <c>delta</c> that takes a line from its current quantity
    /// to the cashier's target quantity — <c>target - current</c>; 0 for a
    /// fractional quantity, which can't be changed this way.</summary>
    /// <param name="current">The line's qty today.</param>
    /// <param name="target">The valid <c>1..LineMax</c> target — callers gate
    /// with <see cref="ParseLine" />.</param>
    public static int LineDelta(double current, int target)
        => current == Math.Floor(current) ? target - (int)current : 0;
}
