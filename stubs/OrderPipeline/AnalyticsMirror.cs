// Stand-in for the cloud's analytics builds, which can't be had here: after each drain the pipeline reads the back
// office's sync asks from the backend stand-in (GET /admin/analytics/sync/{owner}, counted by POST /customers-sync and
// /finance-sync) and, for a new ask, builds from the owner's stored orders (the canons its order list names) and the
// receipts the backend recorded:
// - customers.db (table customer: one row per guest phone with the name last given, orders completed, in all and
//   cancelled, what the completed ones came to and the last order's time; table alias: the phone as "phone:+…"), to
//   db.storage.example at users/{owner}/customers/customers.db, as 015's CustomersRepository reads it;
// - finance.db (orders with their day, hour, weekday, type, source, payment, totals, tip, service charge, discount (the
//   check's apart from the coupon's) and waiter; order_items; purchases, none here; refunds, from the refund receipts and the back
//   office's refunds, GET /admin/payments/refunds/{owner}), to db.analytics-data.example at
//   users/{owner}/finance/finance.db, as 015's FinanceRepository reads it;
// then reports the ask built (PUT /admin/analytics/sync/{owner}). Buckets are made on first use.
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Data.Sqlite;

namespace Garvora.OrderPipeline.Stub;

public sealed partial class OrderPipelineStub
{
    private const string CustomersBucket = "db.storage.example", FinanceBucket = "db.analytics-data.example";
    private readonly Dictionary<string, long> _built = new(StringComparer.Ordinal);
    private readonly HashSet<string> _analyticsBuckets = new(StringComparer.Ordinal);

    /// <summary>Builds the databases the back office asked a sync of since the last build.</summary>
    private async Task BuildAnalyticsAsync()
    {
        if (await ApiAsync(HttpMethod.Get, "admin/analytics/sync/" + Uri.EscapeDataString(ownerId), null) is not JsonObject asks) return;
        var due = asks.Where(a => a.Value is JsonValue v && v.TryGetValue<long>(out var n) && n > _built.GetValueOrDefault(a.Key))
            .ToDictionary(a => a.Key, a => a.Value!.GetValue<long>());
        if (due.Count == 0) return;
        var orders = await OwnerOrdersAsync();
        if (due.ContainsKey("customers"))
            await PutDbAsync(CustomersBucket, $"users/{ownerId}/customers/customers.db", CustomersDb(orders));
        if (due.ContainsKey("finance"))
        {
            var receipts = (await ApiAsync(HttpMethod.Get, "admin/receipts/mirror/" + Uri.EscapeDataString(ownerId), null))?["receipts"] as JsonArray ?? [];
            var refunds = (await ApiAsync(HttpMethod.Get, "admin/payments/refunds/" + Uri.EscapeDataString(ownerId), null))?["refunds"] as JsonArray ?? [];
            await PutDbAsync(FinanceBucket, $"users/{ownerId}/finance/finance.db", FinanceDb(orders, receipts.OfType<JsonObject>(), refunds.OfType<JsonObject>()));
        }
        foreach (var (kind, ask) in due) _built[kind] = ask;
        await ApiAsync(HttpMethod.Put, "admin/analytics/sync/" + Uri.EscapeDataString(ownerId),
            new JsonObject(due.Select(d => KeyValuePair.Create(d.Key, (JsonNode?)d.Value))));
    }

    /// <summary>The stored canons of the orders in the owner's order list.</summary>
    private async Task<List<JsonObject>> OwnerOrdersAsync() => [.. (await StoredOrdersAsync()).Select(o => o.Value!.AsObject())];

    /// <summary>The stored canons of the orders in the owner's order list, by "{DOMAIN}/{id}" (the backend's orders
    /// history lists them).</summary>
    public async Task<JsonObject> StoredOrdersAsync()
    {
        var listed = await ReadAsync(dataBucket, $"users/{ownerId}/orders.user.json") ?? [];
        if (listed.Count == 0) return [];
        var keys = XDocument.Parse(await TextAsync(Url(ordersBucket, "") + "?list-type=2")).Descendants()
            .Where(e => e.Name.LocalName == "Key").Select(e => CanonName().Match(e.Value))
            .Where(m => m.Success && listed.ContainsKey(m.Groups["id"].Value)).Select(m => m.Value).ToList();
        var orders = new JsonObject();
        foreach (var key in keys)
            if (await ReadAsync(ordersBucket, key) is { } canon) orders[key[..^".order.json".Length]] = canon;
        return orders;
    }

    private async Task PutDbAsync(string bucket, string key, byte[] db)
    {
        if (_analyticsBuckets.Add(bucket)) (await SendAsync(HttpMethod.Put, Url(bucket, ""))).Dispose();
        using var put = await SendAsync(HttpMethod.Put, Url(bucket, key), new ByteArrayContent(db));
        put.EnsureSuccessStatusCode();
    }

    private static byte[] CustomersDb(List<JsonObject> orders) => Sqlite(tx =>
    {
        Exec(tx, "CREATE TABLE customer (customer_id TEXT PRIMARY KEY, display_name TEXT, completed_count INTEGER, total_count INTEGER, "
            + "cancelled_count INTEGER, lifetime_spent REAL, last_order_at TEXT)", []);
        Exec(tx, "CREATE TABLE alias (customer_id TEXT, kind TEXT, alias_key TEXT)", []);
        foreach (var guest in orders.Where(o => Digits(o).Length > 0).GroupBy(Digits))
        {
            var byTime = guest.OrderBy(At, StringComparer.Ordinal).ToList();
            var completed = byTime.Where(Completed).ToList();
            var id = "cu-" + guest.Key;
            Exec(tx, Insert("customer", ["customer_id", "display_name", "completed_count", "total_count", "cancelled_count", "lifetime_spent", "last_order_at"]),
            [
                id, byTime.Select(o => Str(o["customer"]?["name"])).LastOrDefault(n => n.Length > 0), completed.Count, byTime.Count,
                byTime.Count(Cancelled), Math.Round(completed.Sum(Total), 2), At(byTime[^1]),
            ]);
            Exec(tx, Insert("alias", ["customer_id", "kind", "alias_key"]), [id, "phone", "phone:+" + guest.Key]);
        }
    });

    private static byte[] FinanceDb(List<JsonObject> orders, IEnumerable<JsonObject> receipts, IEnumerable<JsonObject> refunds) => Sqlite(tx =>
    {
        Exec(tx, "CREATE TABLE orders (order_id TEXT, location_id TEXT, date TEXT, hour INTEGER, dow INTEGER, cancelled INTEGER, "
            + "order_type TEXT, source TEXT, payment TEXT, total REAL, gross_total REAL, delivery_fee REAL, tip REAL, service_charge REAL, "
            + "discount_check REAL, discount_coupon REAL, discount_lines REAL, waiter_sub TEXT, waiter_name TEXT)", []);
        Exec(tx, "CREATE TABLE order_items (order_id TEXT, item_id TEXT, name TEXT, qty REAL, total REAL)", []);
        Exec(tx, "CREATE TABLE purchases (doc_id TEXT, location_id TEXT, date TEXT, total REAL)", []);
        Exec(tx, "CREATE TABLE refunds (location_id TEXT, date TEXT, amount REAL)", []);
        foreach (var o in orders)
        {
            var at = DateTimeOffset.TryParse(At(o), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var t) ? t.ToUniversalTime() : DateTimeOffset.UtcNow;
            var items = (o["items"] as JsonArray ?? []).OfType<JsonObject>().ToList();
            var gross = items.Sum(i => (Num(i["totalPrice"]) ?? 0));
            var waiter = o["waiter"] as JsonObject;
            Exec(tx, Insert("orders", ["order_id", "location_id", "date", "hour", "dow", "cancelled", "order_type", "source", "payment", "total",
                "gross_total", "delivery_fee", "tip", "service_charge", "discount_check", "discount_coupon", "discount_lines", "waiter_sub", "waiter_name"]),
            [
                Str(o["orderId"]), Str(o["locationId"]), at.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), at.Hour, (int)at.DayOfWeek,
                Cancelled(o) ? 1 : 0, Str(o["orderType"]), Str(o["source"]),
                Str(o["paymentMethod"]) is { Length: > 0 } pay ? pay : Str(o["posPayment"]?["method"]), Total(o), gross,
                (Num(o["delivery"]?["fee"]) ?? 0), (Num(o["tipAmount"]) ?? 0), ServiceCharge(o["serviceFee"] as JsonObject, gross),
                Math.Max(0, (Num(o["discountAmount"]) ?? 0) - (Num(o["couponDiscount"]) ?? 0)), (Num(o["couponDiscount"]) ?? 0), 0, Str(waiter?["sub"]), Str(waiter?["name"]),
            ]);
            foreach (var i in items)
                Exec(tx, Insert("order_items", ["order_id", "item_id", "name", "qty", "total"]),
                    [Str(o["orderId"]), Str(i["itemId"]), Str(i["itemName"]) is { Length: > 0 } n ? n : Str(i["name"]), (Num(i["quantity"]) ?? 0), (Num(i["totalPrice"]) ?? 0)]);
        }
        foreach (var r in receipts.Where(r => Str(r["type"]) == "refund"))
            Exec(tx, Insert("refunds", ["location_id", "date", "amount"]), [Str(r["locationId"]), Str(r["date"]), Math.Abs((Num(r["total"]) ?? 0))]);
        // The back office's refunds, in hundredths (as the signup's currencies count them).
        foreach (var r in refunds)
            Exec(tx, Insert("refunds", ["location_id", "date", "amount"]), [Str(r["locationId"]), Str(r["date"]), (Num(r["amountMinor"]) ?? 0) / 100]);
    });

    /// <summary>The order's service fee when switched on: a percentage of the lines, else its amount.</summary>
    private static double ServiceCharge(JsonObject? fee, double gross) =>
        fee?["enabled"] is JsonValue on && on.TryGetValue<bool>(out var enabled) && enabled
            ? Str(fee["type"]) is "" or "percentage" ? Math.Round(gross * (Num(fee["value"]) ?? 0) / 100, 2) : (Num(fee["value"]) ?? 0)
            : 0;

    private static string Digits(JsonObject o) => string.Concat(Str(o["customer"]?["phone"]).Where(char.IsAsciiDigit));

    private static string At(JsonObject o) =>
        new[] { o["placedAt"], o["createdAt"], o["sessionStart"], o["updatedAt"] }.Select(Str).FirstOrDefault(s => s.Length > 0) ?? "";

    private static bool Cancelled(JsonObject o) => Str(o["status"]) is "cancelled" or "canceled" or "rejected";

    private static bool Completed(JsonObject o) =>
        !Cancelled(o) && (Str(o["status"]) is "completed" or "delivered" || Str(o["paymentStatus"]) == "paid");

    private static double Total(JsonObject o) =>
        o["totalAmount"] is JsonValue ? (Num(o["totalAmount"]) ?? 0) : (o["items"] as JsonArray ?? []).Sum(i => (Num(i?["totalPrice"]) ?? 0));


    [GeneratedRegex(@"^[^/]+/(?<id>[^/]+)\.order\.json$")]
    private static partial Regex CanonName();
}
