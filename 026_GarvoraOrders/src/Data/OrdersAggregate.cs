using System.Text.Json;
using Garvora.Core.Json;
using Garvora.Core.Models;

namespace Garvora.Orders.Data;

/// <summary>
/// The per-location order AGGREGATE
/// (<c>orders/{LOCATION_ID}/orders.json</c>): a map of order id → the
/// SHORTHAND cache entry, parsed into summaries newest first. The sort
/// key is the serialized <c>updatedAt || sessionStart</c> string,
/// compared ordinally. Pure static and host-agnostic; a field this
/// build missed rides <see cref="OrderSummary.UnknownFields"/> forward.
/// </summary>
public static class OrdersAggregate
{
    /// <summary>Parse the aggregate's text body. A null document yields
    /// an empty list.</summary>
    public static IReadOnlyList<OrderSummary> Parse(string raw) => GarvoraJson.Deserialize<Dictionary<string, OrderCacheEntry>>(raw)
            ?.Select(kv => ToSummary(kv.Key, kv.Value))
            .OrderByDescending(o => o.UpdatedAt ?? o.SessionStart ?? "",
                StringComparer.Ordinal)
            .ToList()
        ?? [];

    /// <summary>One summary — the id is the map key (shorthand rows carry
    /// no order id field), the number an integer parse that falls back to
    /// 0, and <see cref="OrderSummary.ItemsCount"/> the stored count or,
    /// when absent, the rounded-up sum of the item quantities.</summary>
    public static OrderSummary ToSummary(string orderId, OrderCacheEntry e) => new(
            OrderId: orderId,
            OrderNumber: int.TryParse(e.OrderNumber, out var on) ? on : 0,
            LocationId: e.LocationId ?? "",
            // A missing status reads as the portal's default "new".
            Status: e.Status ?? "new",
            TotalAmount: e.TotalPrice,
            UnconfirmedAmount: e.UnconfirmedPrice ?? 0,
            // updatedAt is never re-synthesized from sessionStart; the sort
            // key names the pair explicitly.
            SessionStart: e.SessionStart,
            UpdatedAt: e.UpdatedAt,
            QrCode: e.QrCode,
            QrCodeName: e.QrCodeName,
            ItemsCount: e.ItemsCount
                ?? (int)Math.Ceiling(e.ItemIds?.Sum(r => r.Qty) ?? 0),
            // The waiter-call state is preserved as a fact; a missing call
            // is false.
            WaiterCallActive: e.WaiterCallActive ?? false,
            ItemIds: e.ItemIds ?? [],
            // The language the customer was using.
            InterfaceLanguage: e.InterfaceLanguage,
            OrderType: e.OrderType,
            CustomerName: e.CustomerName,
            PaymentMethod: e.PaymentMethod,
            TipAmount: e.TipAmount ?? 0,
            WaiterSub: e.WaiterSub,
            WaiterName: e.WaiterName,
            PaymentStatus: e.PaymentStatus,
            ScheduledFor: e.ScheduledFor,
            Source: e.Source,
            HandedOver: e.HandedOver ?? false,
            // Only a positive party size is kept.
            Guests: e.Guests is > 0 ? e.Guests : null,
            // The courier custody rides this row's own serialized fields.
            Custody: Courier.OwnerLifecycle.ValidCustody(
                e.Status,
                e.UnknownFields is not null
                && e.UnknownFields.TryGetValue("courierCustody", out var custody)
                    ? custody
                    : null),
            TabName: string.IsNullOrWhiteSpace(e.TabName) ? null : e.TabName.Trim(),
            HeldCourse: e.HeldCourse is > 0 ? e.HeldCourse : null,
            HeldSince: string.IsNullOrWhiteSpace(e.HeldSince)
                ? null : e.HeldSince.Trim(),
            // The guest allergy block from the unknown root fields.
            GuestAllergy: e.UnknownFields is not null
                && e.UnknownFields.TryGetValue("guestAllergy", out var allergy)
                    ? Garvora.Core.Orders.GuestAllergies.FromJson(allergy)
                    : null,
            // Staff-meal metadata: the untouched object subtree is kept so
            // the nested fields can be read and written byte-compatibly.
            StaffMeal: e.UnknownFields is not null
                && e.UnknownFields.TryGetValue("staffMeal", out var mealJson)
                && mealJson.ValueKind == System.Text.Json.JsonValueKind.Object
                    ? mealJson.Clone()
                    : null,
            CourierSub: AggregateString(e, "courierSub"),
            CourierName: AggregateString(e, "courierName"),
            // The wire labels ride the model trim-normalized, absent →
            // omitted.
            CreatedAt: AggregateString(e, "createdAt"),
            LastItemAt: AggregateString(e, "lastItemAt"),
            LastServedAt: AggregateString(e, "lastServedAt"),
            // The stamped `layawayUntil` root timestamp.
            LayawayUntil: AggregateString(e, "layawayUntil"),
            AcceptanceFacts: AcceptanceFactsOf(e));

    /// <summary>The acceptance facts of a cache entry, each trim-normalized
    /// with absent values omitted: channel/createdVia/tableId/
    /// placedAt/waiterSource/acceptedAt, acceptedBy.sub/name/app. When no
    /// fact is present the result is null.</summary>
    internal static OrderAcceptanceFacts? AcceptanceFactsOf(OrderCacheEntry e)
    {
        // acceptedBy rides UnknownFields as an object.
        JsonElement by = default;
        // by starts as default so the local function below can capture it, and it is read only
        // when hasBy is true. An acceptedBy that is a string, array or JSON null counts as absent,
        // so all three acceptedBy facts come out null.
        var hasBy = e.UnknownFields is not null
            && e.UnknownFields.TryGetValue("acceptedBy", out by)
            && by.ValueKind == JsonValueKind.Object;
        // Only a non-blank string property counts. A number or nested object under sub, name or
        // app reads as null rather than being converted, and a value of "  x1 " is kept as "x1".
        string? By(string key) => hasBy
            && by.TryGetProperty(key, out var v)
            && v.ValueKind == JsonValueKind.String
            && !string.IsNullOrWhiteSpace(v.GetString())
            ? v.GetString()!.Trim() : null;
        // Each of the six root facts goes through AggregateString. A missing, blank or non-string
        // value therefore becomes null and never an empty string, and a numeric tableId, for
        // example, is dropped rather than formatted.
        var facts = new OrderAcceptanceFacts(
            Channel: AggregateString(e, "channel"),
            CreatedVia: AggregateString(e, "createdVia"),
            TableId: AggregateString(e, "tableId"),
            PlacedAt: AggregateString(e, "placedAt"),
            WaiterSource: AggregateString(e, "waiterSource"),
            AcceptedAt: AggregateString(e, "acceptedAt"),
            AcceptedBySub: By("sub"), AcceptedByName: By("name"),
            AcceptedByApp: By("app"));
        // Nine nulls, one per fact above. An entry where every fact reads absent returns null
        // instead of an all-null facts object, so callers test presence with a single null check.
        return facts == new OrderAcceptanceFacts(null, null, null, null,
            null, null, null, null, null) ? null : facts;
    }

    /// <summary>A cached entry's unknown-root text fact, trim-normalized,
    /// absent or blank → null; each fact names its path at the call
    /// site.</summary>
    private static string? AggregateString(OrderCacheEntry e, string key) =>
        e.UnknownFields is not null
        && e.UnknownFields.TryGetValue(key, out var v)
        && v.ValueKind == JsonValueKind.String
        && !string.IsNullOrWhiteSpace(v.GetString())
            ? v.GetString()!.Trim()
            : null;

    /// <summary>The canon document key: the folder and the id, both
    /// uppercased.</summary>
    public static string CanonKey(string domainFolder, string orderId) =>
        domainFolder.ToUpperInvariant() + "/" + orderId.ToUpperInvariant() + ".order.json";
}
