using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Models;

namespace Garvora.Pos.Taking;

/// <summary>
/// Stale-table-bill logic.  It holds a fixed list of hour choices and the forgiving parse of the server's
/// <c>stale_table_hours</c> setting.  It also computes the "stale row list": open bills whose <c>sessionStart</c>
/// (fallback <c>updatedAt</c>) is older than the configured window, oldest-first, with whole elapsed hours.
/// The server parse is forgiving: null or unparseable gives 0 (off), and a number is rounded and clamped to 1..168.
/// The computation is pure: the caller passes the clock (epoch ms) and any exclusion (the current table).
/// </summary>
public static class PosStaleBills
{
    /// <summary>
    /// Zero stands for off. The other entries already lie inside 1..MaxH, so Hours returns them
    /// unchanged.
    /// </summary>
    public static readonly IReadOnlyList<int> Choices = [0, 4, 8, 12, 24];

    /// <summary>Server <c>stale_table_hours</c>, forgiving (null/other → 0 = disabled; number or numeric
    /// string → rounded int, 0 = off, else clamped 1..168).</summary>
    public static int HoursOf(JsonNode? v) => v switch
    {
        JsonValue val when val.GetValueKind() == JsonValueKind.Number => Hours(
            double.TryParse(val.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null),
        JsonValue val when val.GetValueKind() == JsonValueKind.String => Hours(
            double.TryParse(val.GetValue<string>().Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null),
        _ => 0,
    };

    /// <summary>Numeric normalisation (0 = off, else round-half-away + clamp 1..168) shared by the settings overlay
    /// and the open-a-table number entry.</summary>
    public static int Hours(double? n) => n is { } d && double.IsFinite(d) && d > 0
        ? Math.Clamp((int)Math.Round(d, MidpointRounding.AwayFromZero), 1, MaxH)
        : 0;

    /// <summary>
    /// This is the upper clamp applied by Hours: 7 × 24 hours.
    /// </summary>
    public const int MaxH = 168; // one week

    /// <summary>The configured window (0/off ⇒ none), each order's anchor timestamped (unparseable ⇒ omitted, never
    /// "stale"), ordered oldest-first with whole elapsed hours (≥ the window), the excluded id left out.</summary>
    public static IReadOnlyList<Bill<TOrder>> Stale<TOrder>(IEnumerable<TOrder> orders, int hours, long nowMs,
        string? excludeId, Func<TOrder, string> id, Func<TOrder, string> openedAt)
        where TOrder : notnull
    {
        // The int is normalised again, so a negative value yields no rows and anything above MaxH
        // is treated as 168.
        var h = Hours(hours);
        // Zero means the feature is off, so nothing is stale even for very old bills.
        if (h == 0) return [];
        // The window is done in long milliseconds. For example, h = 4 and nowMs = 20,000,000 give
        // a limit of 20,000,000 − 14,400,000 = 5,600,000.
        var limit = nowMs - h * 3_600_000L;
        // A bill with no parseable anchor is dropped rather than counted as stale. A bill opened
        // exactly at the limit is included. LINQ OrderBy is stable, so bills with equal anchors
        // keep their input order.
        return [.. orders
            .Where(o => excludeId is null || id(o) != excludeId)
            .Select(o => (Order: o, Opened: ParseMs(openedAt(o))))
            .Where(x => x.Opened is { } o0 && o0 <= limit)
            .OrderBy(x => x.Opened!.Value)
            .Select(x => new Bill<TOrder>(x.Order, Math.Max(h, (int)Math.Floor((nowMs - x.Opened!.Value) / 3_600_000.0))))];
    }

    /// <summary>
    /// Hours is the floored whole elapsed hours and never less than the window. For example, a bill
    /// opened 9.5 hours ago with an 8-hour window reports 9.
    /// </summary>
    public sealed record Bill<TOrder>(TOrder Order, int Hours);

    /// <summary>The dismissal key — sorted ids joined by ',' (the session's identity, so a new table is
    /// automatically not-dismissed).</summary>
    public static string Key(IEnumerable<string> ids) => string.Join(",", ids.Order(StringComparer.Ordinal));

    /// <summary>True for a nonempty hidden key and a nonempty id set where every id is covered by the key.</summary>
    public static bool Hidden(string? hiddenKey, IReadOnlyCollection<string> ids) =>
        !string.IsNullOrEmpty(hiddenKey) && ids.Count > 0 && ids.All(hiddenKey.Split(',').ToHashSet(StringComparer.Ordinal).Contains);

    /// <summary>Timestamp to epoch ms; blank or unparseable ⇒ null.</summary>
    public static long? ParseMs(string? s) =>
        string.IsNullOrWhiteSpace(s) || !DateTimeOffset.TryParse(s.Trim(), CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var d) ? null : d.ToUnixTimeMilliseconds();

    /// <summary>The stale-listing eligibility: a cashier-created manual bill (no delivery <c>source</c>), with an
    /// empty status or one accepted by <see cref="Orders.Logic.OrderStatuses.IsCashierOpenOrderStatus"/>
    /// (<c>guestBeforeAcceptance</c> is passed through), and carrying at least one item or spend.</summary>
    public static bool IsOpenBill(OrderSummary o, bool guestBeforeAcceptance = false) =>
        string.IsNullOrWhiteSpace(o.Source) && (o.Status.Length == 0 || Orders.Logic.OrderStatuses.IsCashierOpenOrderStatus(o.Status, guestBeforeAcceptance))
        && (o.ItemsCount > 0 || o.ItemIds.Count > 0 || o.TotalAmount > 0);

    /// <summary>The location-scoped reduction: the open cashier bills (<see cref="IsOpenBill"/>) of the location.
    /// A non-empty <paramref name="locationId"/> matches <see cref="OrderSummary.LocationId"/>, and a missing or empty
    /// one matches every bill.  Each bill is anchored off <c>sessionStart</c>, then <c>updatedAt</c>.</summary>
    public static IReadOnlyList<Bill<OrderSummary>> ForLocation(IEnumerable<OrderSummary> orders, string? locationId,
        int hours, long nowMs, string? excludeId) =>
        Stale(orders.Where(o => IsOpenBill(o) && (string.IsNullOrEmpty(locationId) || o.LocationId == locationId)),
            hours, nowMs, excludeId, o => o.OrderId, o => o.SessionStart ?? o.UpdatedAt);

    /// <summary>The stale-row eyebrow (<c>#N · QR name · table tag</c>).</summary>
    public static string Label(OrderSummary o) =>
        string.Join(" · ", new[]
        {
            o.OrderNumber > 0 ? "#" + o.OrderNumber.ToString(CultureInfo.InvariantCulture) : o.OrderId[..Math.Min(6, o.OrderId.Length)],
            !string.IsNullOrWhiteSpace(o.QrCodeName) ? o.QrCodeName : !string.IsNullOrWhiteSpace(o.QrCode) ? o.QrCode : null,
            string.IsNullOrWhiteSpace(o.TabName) ? null : o.TabName,
        }.Where(x => x is not null));
}

/// <summary>Outcome of matching earlier orders: no match, an exact variant id, or per-group variant choices,
/// each hit carrying the matched ids.</summary>
public abstract record PosStickyMatch
{
    /// <summary>
    /// This is a shared no-match instance. None carries no members, so record equality treats every
    /// None as equal to it.
    /// </summary>
    public static readonly PosStickyMatch Nothing = new None();
    /// <summary>
    /// None is the no-match case, so callers can test for it by type as well as by comparing with
    /// Nothing.
    /// </summary>
    public sealed record None : PosStickyMatch;
    /// <summary>Exact variant key.</summary>
    public sealed record Sku(string VariantId, IReadOnlyList<string> Matched) : PosStickyMatch;
    /// <summary>Variant choice per option group.</summary>
    public sealed record Groups(IReadOnlyDictionary<string, string> Variants, IReadOnlyList<string> Matched) : PosStickyMatch;
}
