using System.Globalization;
using System.Text.RegularExpressions;

namespace Garvora.Business.Menu;

/// <summary>Pricing math for a bulk price adjustment in the Menu Editor (spec §4): the percentage parser, the per-dish new
/// price, the rounding default, and the plan of price changes — pure, so the clamp / rounding / unit behaviour is unit-tested
/// without the app. The percentage may be negative (a discount); only a zero adjustment is meaningless.</summary>
public sealed record BulkPriceLine(DishSummary Dish, double Old, double New);

/// <summary>The plan of price changes a bulk percentage applies across priced dishes, plus how many were skipped for having
/// no price and how many would be left unchanged (new price equals the current one).</summary>
public sealed record BulkPricePlan(IReadOnlyList<BulkPriceLine> Lines, int SkippedNoPrice, int SkippedSame);

public static class MenuBulk
{
    public const int MinPercent = -90;   // allows a discount (a negative %); a bigger drop is a data error / bad intent
    public const int MaxPercent = 300;
    public const int ConfirmPercent = 30;

    /// <summary>Parse a percentage an employee might type: an optional sign then 1–3 digits, a trailing "%" and surrounding
    /// spaces tolerated; may be negative for a discount. Anything else — letters, a bare sign, a fourth digit — is
    /// <see langword="null"/> (invalid; the dialog disables Apply). Zero and values outside the −90..300 % range are
    /// <see langword="null"/> too, so "350" is rejected here.</summary>
    public static int? ParsePercent(string? text)
    {
        var t = (text ?? "").Trim().Replace('−', '-');   // tolerate a typographic minus; keep only ASCII hyphen
        // Only one trailing % is removed, so "30%%" fails the pattern. The second Trim lets "30 %"
        // through.
        if (t.EndsWith('%')) t = t[..^1];
        t = t.Trim();
        if (!PercentRe.IsMatch(t) || !int.TryParse(t, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var value)) return null;
        // Range, not negativity: 0 is pointless; a drop beyond −90 % (or an increase beyond 300 %) is a typo, not an intent.
        if (value == 0 || value < MinPercent || value > MaxPercent) return null;
        return value;
    }

    /// <summary>The new price: old × (100 + percent) / 100, rounded to the chosen step, never below one step.</summary>
    public static double NewPrice(double old, int percent, PriceRounding rounding)
    {
        var step = PriceRoundings.Step(rounding);
        // Rounds half up to whole steps: 10.00 at +25 % with a 1-unit step gives 12.5, floored
        // after +0.5 to 13, so 13.00. The 1e-9 keeps an exact half that float math lands just
        // below from rounding down.
        var units = Math.Floor(old * (100 + percent) / 100.0 / step + 0.5 + 1e-9);   // +1e-9 so a value a hair under a unit from float error counts
        // A tiny price under a deep discount still costs one step. For example, 0.05 at −90 % on
        // the 1-unit step is 0 units, lifted to 1.00, which is above the old price.
        var unitsAtLeastOne = Math.Max(units, 1);
        // Units × step can carry float noise, such as 1099 × 0.01 = 10.990000000000002. Rounding
        // in cents snaps it back to 10.99.
        return Math.Round(unitsAtLeastOne * step * 100, MidpointRounding.AwayFromZero) / 100; // cent precision, no float noise
    }

    /// <summary>The rounding default for a set of old prices: whole-unit (1-unit) if they're all whole (so an employee's
    /// deliberate 0.25 increments are kept until asked to change), else 0.01. An empty set defaults to 0.01.</summary>
    public static PriceRounding DefaultRounding(IReadOnlyCollection<double> prices) =>
        prices.Count > 0 && prices.All(p => Math.Abs(p - Math.Round(p, MidpointRounding.AwayFromZero)) < 0.005)
            ? PriceRounding.One
            : PriceRounding.Cent;

    /// <summary>Only dishes with a priced price get a new one; a dish whose new price equals its current one is skipped.
    /// <see cref="BulkPricePlan.SkippedNoPrice"/> counts the unpriced dishes left alone.</summary>
    public static BulkPricePlan PricePlan(IEnumerable<DishSummary> dishes, string locationId, int percent, PriceRounding rounding)
    {
        int skippedNoPrice = 0, skippedSame = 0;
        var lines = new List<BulkPriceLine>();
        foreach (var dish in dishes)
        {
            var old = MenuQuick.EffectivePrice(dish, locationId);
            // A zero or negative price counts as unpriced, the same as a missing one.
            if (old is null or <= 0) { skippedNoPrice++; continue; }
            var @new = NewPrice(old.Value, percent, rounding);
            // Prices within half a cent are counted as unchanged and get no line.
            if (Math.Abs(@new - old.Value) < 0.005) skippedSame++; else lines.Add(new BulkPriceLine(dish, old.Value, @new));
        }
        return new BulkPricePlan(lines, skippedNoPrice, skippedSame);
    }

    /// <summary>The dishes this location would take off the menu: the visible ones (not already off via <see cref="DataDishState.Stop"/>
    /// or inherited through <see cref="DataDishState.ParentOff"/>), read from the same iPad-format flags <see cref="MenuQuick.IsStopped"/> reads.</summary>
    public static IReadOnlyList<DishSummary> ToStop(IEnumerable<DishSummary> dishes, string locationId, long? nowMs = null) =>
        dishes.Where(d => MenuQuick.StopStateOf(d, locationId, nowMs) is null).ToList();

    /// <summary>The dishes this location would put back: the stopped ones. A dish off through a <b>timed</b> stop expires on
    /// its own, so restoring it only leaves the auto re-activation timer committed (you'd be switching off your own timer) —
    /// that's what the caller flags in the dialog copy.</summary>
    public static IReadOnlyList<DishSummary> ToRestore(IEnumerable<DishSummary> dishes, string locationId, long? nowMs = null) =>
        dishes.Where(d => MenuQuick.StopStateOf(d, locationId, nowMs) is not null).ToList();

    /// <summary>A signed "+30" / "-8" for dialog copy; zero shouldn't be passed (no Apply at 0).</summary>
    public static string SignedPercent(int percent) => percent > 0 ? "+" + percent : percent.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// In .NET, \d also matches non-ASCII digits. Those then fail the invariant int.TryParse, so
    /// both checks must pass. The 3-digit cap keeps the parse far from overflow.
    /// </summary>
    private static readonly Regex PercentRe = new("^[+-]?\\d{1,3}$", RegexOptions.CultureInvariant);
}
