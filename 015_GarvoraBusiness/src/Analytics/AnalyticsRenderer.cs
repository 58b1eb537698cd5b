using System.Globalization;

namespace Garvora.Business.Analytics;

/// <summary>
/// The finance shell's pure rendering helpers — the same arithmetic with the
/// host-specific part (the currency the tile shows first) left to the shell.
/// </summary>
public static class FinanceFormat {
    /// <summary>
    /// The format is pinned to ru-RU so grouping and decimal separators do not follow the machine's
    /// culture.
    /// </summary>
    static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>ru-RU thousands grouping with two fixed decimals.</summary>
    public static string Fmt(double v) => v.ToString("#,##0.00", Ru);

    /// <summary>Money map → "amount CODE · amount CODE", nonzero components in map
    /// order.</summary>
    public static string Money(IReadOnlyDictionary<string, double> byCurrency)
        => string.Join(" · ", byCurrency.Where(kv => kv.Value != 0)
            .Select(kv => Fmt(kv.Value) + " " + kv.Key));

    /// <summary>Period-over-period percent delta as a signed tile value.</summary>
    public static string Delta(double delta)
        => (delta >= 0 ? "+" : "") + Fmt(delta) + " %";

    /// <summary>The finance tiles in order; empty (absent) values drop out.</summary>
    public static IReadOnlyList<KpiTile> Kpis(FinanceMath.Summary s, AnalyticsLabels a) =>
        new List<KpiTile> {
            new(a.Revenue, Money(s.RevenueByCurrency), s.RevenueDeltaPct),
            new(a.Orders, s.Orders.ToString(CultureInfo.InvariantCulture)),
            new(a.AvgCheck, Money(s.AvgCheckByCurrency)),
            new(a.Cancelled, $"{s.CancelledCount} · {Money(s.CancelledByCurrency)}"),
            new(a.Refunds, Money(s.RefundsByCurrency)),
            new(a.Tips, Money(s.TipsByCurrency)),
            new(a.Delivery, Money(s.DeliveryByCurrency)),
            new(a.Purchases, Money(s.PurchasesByCurrency)),
            new(a.GrossProfit, Money(s.GrossByCurrency)),
            new(a.FoodCost, s.FoodCostPct is { } b ? Fmt(b) + " %" : "—"),
        }.Where(t => t.Value.Length > 0).ToList();

    /// <summary>Channel key → the shell's localized label.</summary>
    public static string ChannelLabel(string key, AnalyticsLabels a) => key switch {
        "dine-in" => a.ChannelDineIn,
        "delivery" => a.ChannelDelivery,
        "pickup" => a.ChannelPickup,
        "glovo" => a.ChannelGlovo,
        "wolt" => a.ChannelWolt,
        "other" => a.ChannelOther,
        _ => key,
    };

    /// <summary>Payment key → the shell's localized label.</summary>
    public static string PaymentLabel(string key, AnalyticsLabels a) => key switch {
        "cash" => a.PayCash,
        "card" => a.PayCard,
        "online" => a.PayOnline,
        "unknown" => a.PayUnknown,
        _ => key,
    };
}

/// <summary>
/// One finance tile.
/// </summary>
public sealed record KpiTile(string Label, string Value, double? Delta = null);

/// <summary>
/// Analytics localized labels; the shell passes them in its active language.
/// </summary>
public sealed record AnalyticsLabels(
    string Revenue, string Orders,
    string AvgCheck, string Cancelled,
    string Refunds, string Tips,
    string Delivery, string Purchases,
    string GrossProfit, string FoodCost,
    string ChannelDineIn, string ChannelDelivery,
    string ChannelPickup, string ChannelGlovo,
    string ChannelWolt, string ChannelOther,
    string PayCash, string PayCard,
    string PayOnline, string PayUnknown);
