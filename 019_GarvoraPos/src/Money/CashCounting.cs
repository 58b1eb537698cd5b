using System.Text.Json.Nodes;

namespace Garvora.Pos.Money;

/// <summary>
/// The counted contents of a money environment: one entry per denomination
/// rather than one number per class.
/// </summary>
/// <param name="Currency">ISO-4217 code (e.g. "EUR"). Empty when unknown.</param>
/// <param name="Items">
/// One entry per denomination actually counted — denominations left out are not
/// represented and cannot be inferred from the result (a missing 1 ct is not a
/// declared zero).
/// </param>
/// <param name="Rest">
/// Wholly uncounted amount, carried as a plain notional value. An absent value
/// means nothing was left out.
/// </param>
/// <param name="Total">Grand total.</param>
public sealed record CashCount
{
    public string Currency { get; init; } = "";
    public IReadOnlyList<CashCountItem> Items { get; init; } = [];
    public double? Rest { get; init; }
    public double Total { get; init; }

    /// <summary>
    /// The cash count as a JSON object: a currency code, multiple
    /// <c>{"value", "count"}</c> item objects, an optional notional value
    /// "rest" and the "total". The <c>currency</c> key is included only when
    /// set, the <c>rest</c> key only when it is greater than zero.
    /// </summary>
    public JsonObject ToJson()
    {
        var items = new JsonArray();
        foreach (var item in Items)
            items.Add(new JsonObject { ["value"] = item.Value, ["count"] = item.Count });

        // Keys are added in the order currency, items, rest, total, and the written object keeps
        // that order.
        var entry = new JsonObject();
        // An empty Currency leaves the key out rather than writing "".
        if (!string.IsNullOrEmpty(Currency)) entry["currency"] = Currency;
        // Items is always written, as [] when nothing was counted.
        entry["items"] = items;
        // Null, zero and negative Rest all omit the key, so the JSON cannot tell an absent Rest
        // from a zero one.
        if (Rest is > 0) entry["rest"] = Rest.Value;
        // Total is always written, even when it is 0.
        entry["total"] = Total;
        return entry;
    }
}

/// <summary>
/// The declared denominations of a money environment, independent of what the
/// operator actually counted: bill values and coin values.
/// </summary>
public sealed record Denominations(
    IReadOnlyList<double> Bills,
    IReadOnlyList<double> Coins);

/// <summary>
/// In-progress cash count: one raw string per denomination ("" = not counted yet)
/// plus the Rest input. Keyed by <see cref="CashCounting.Key"/> rather than by value.
/// </summary>
public sealed record CashCountDraft
{
    /// <summary>Raw counts, keyed by <see cref="CashCounting.Key"/>.</summary>
    public System.Collections.Immutable.ImmutableSortedDictionary<string, string> Counts { get; init; } =
        System.Collections.Immutable.ImmutableSortedDictionary.Create<string, string>(StringComparer.Ordinal);

    /// <summary>Raw Rest amount ("" when nothing is expected uncounted).</summary>
    public string Rest { get; init; } = "";

    /// <summary>True once anything at all was typed.</summary>
    public bool HasInput => Counts.Values.Any(v => v.Length > 0) || Rest.Length > 0;

    /// <summary>
    /// The draft is immutable and WithCount returns a copy, so this one instance can be shared as
    /// the starting point.
    /// </summary>
    public static readonly CashCountDraft Empty = new();

    /// <summary>The raw draft string for a denomination of this value ("" if not counted).</summary>
    public string CountOf(double value) => Counts.TryGetValue(CashCounting.Key(value), out var raw) ? raw : "";

    /// <summary>This draft with the count of one denomination replaced.</summary>
    public CashCountDraft WithCount(double value, string raw) =>
        this with { Counts = Counts.SetItem(CashCounting.Key(value), raw) };
}

/// <summary>Invalid entries of one cash count: the affected counts and whether the Rest input is invalid.</summary>
public sealed record CashCountErrors(IReadOnlyList<string> Counts, bool Rest)
{
    /// <summary>
    /// No invalid counts and a valid Rest mean no errors.
    /// </summary>
    public bool Any => Counts.Count > 0 || Rest;
}

/// <summary>One counted denomination: its face value and how many.</summary>
public sealed record CashCountItem(double Value, int Count);

/// <summary>The cash-count helpers.</summary>
public static class CashCounting
{
    /// <summary>The draft key of a denomination, invariant (0.5 → "0.5").</summary>
    public static string Key(double value) => value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>A null count, or one with nothing counted and no rest, is empty.</summary>
    public static bool IsEmpty(CashCount? count) => count is null || (count.Items.Count == 0 && count.Rest is not > 0);
}
