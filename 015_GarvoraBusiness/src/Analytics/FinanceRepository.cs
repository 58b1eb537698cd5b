/*
 * Loads an owner's finance facts for a set of locations by asking the backend to sync, downloading
 * the owner's finance.db from the brand's finance bucket, and reading orders, order items,
 * purchases and refunds from it through AnalyticsDb. LoadAsync drives the flow and returns null
 * when there is no owner id, when the download fails, or when the database read yields null.
 * Refunds come from finance.db's refunds table when that query succeeds, filtered to the requested
 * locations. Otherwise each location's receipts.db is downloaded and its refund receipts are read
 * instead. Queries for optional columns have fallbacks, so an older schema still loads, with
 * default values.
 */
namespace Garvora.Business.Analytics;

using Microsoft.Data.Sqlite;

using Garvora.Business.Data;

/// <summary>Loads and computes the business's finance data — from the backend's
/// per-user <c>finance.db</c> + receipts.db.</summary>
public sealed class FinanceRepository
{
    private readonly BusinessEnv _env;
    private readonly DbObjectReader _read;

    public string WorkDir { get; }

    public FinanceRepository(BusinessEnv env, DbObjectReader read, string cacheDir)
    {
        _env = env;
        _read = read;
        // Working directory under the cache that is handed to AnalyticsDb.Sweep and ReadDatabase
        // for both the finance and the receipts databases.
        WorkDir = Path.Combine(cacheDir, "analytics", "finance");
    }

    /// <summary>The finance facts for the requested locations. <c>null</c> when the owner's
    /// backend has no <c>finance.db</c> (its sync hasn't run yet).</summary>
    public async Task<FinanceFacts?> LoadAsync(IReadOnlyList<string> locationIds, CancellationToken ct = default)
    {
        var ownerId = await _env.OwnerIdAsync(ct).ConfigureAwait(false);
        if (string.IsNullOrEmpty(ownerId)) return null;

        // The sync request is awaited before the download, so the read comes after the backend has
        // been asked for a fresh finance.db.
        await AnalyticsDb.RequestSyncAsync(_env, "/finance-sync", ct).ConfigureAwait(false);

        var bucket = AnalyticsDb.FinanceBucket(_env.Brand);
        var dbBytes = await TryReadAsync(bucket, $"users/{ownerId}/finance/finance.db", ct).ConfigureAwait(false);
        if (dbBytes is null) return null;

        AnalyticsDb.Sweep(WorkDir);
        var fresh = AnalyticsDb.ReadDatabase(WorkDir, "finance", dbBytes, ReadFinanceDb);
        if (fresh is null) return null;

        // Refunds were synced across every location; keep the requested ones.
        IReadOnlyList<RefundFact> refunds;
        // Refunds is null only when the refunds query gave null. For example, with locationIds
        // ["a","b"] and synced rows for a, b and c, only the a and b rows are kept. The comparison
        // is ordinal, so the case of the ids must match.
        if (fresh.Refunds is { } synced)
        {
            var scope = locationIds.ToHashSet(StringComparer.Ordinal);
            refunds = synced.Where(r => scope.Contains(r.LocationId)).ToList();
        }
        else
        {
            // This is the fallback path. It downloads one receipts.db per location, one after
            // another. A location whose file can't be read adds no refunds.
            var list = new List<RefundFact>();
            foreach (var locationId in locationIds)
                list.AddRange(await LoadReceiptRefundsAsync(bucket, ownerId, locationId, ct)
                    .ConfigureAwait(false));
            refunds = list;
        }

        // ReadFinanceDb builds the facts without refunds, so the chosen refund list is put in with
        // a copy of the record.
        return fresh.Facts with { Refunds = refunds };
    }

    private async Task<byte[]?> TryReadAsync(string bucket, string key, CancellationToken ct)
    {
        try { return await _read(bucket, key, ct).ConfigureAwait(false); }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested) { return null; }
    }

    /// <summary>
    /// A null Refunds tells LoadAsync to fall back to the per-location receipts.
    /// </summary>
    internal sealed record FinanceDbRead(
        FinanceFacts Facts, IReadOnlyList<RefundFact>? Refunds);

    internal static FinanceDbRead? ReadFinanceDb(SqliteConnection db)
    {
        // The query with the tip column is tried first. If it yields null, the query is retried
        // without tip, and tip is set to 0. If both yield null, the order list is empty.
        var orders = AnalyticsDb.QueryOrNull(db,
            "SELECT order_id, location_id, date, hour, dow, cancelled, order_type, source, payment, total, gross_total, delivery_fee, tip FROM orders",
            r => Order(r, true))
            ?? AnalyticsDb.QueryOrNull(db,
                "SELECT order_id, location_id, date, hour, dow, cancelled, order_type, source, payment, total, gross_total, delivery_fee FROM orders",
                r => Order(r, false))
            ?? [];

        orders = WithExtras(db, orders);

        var items = AnalyticsDb.QueryOrNull(db,
            "SELECT order_id, item_id, name, qty, total FROM order_items",
            r => new OrderItemFact(AnalyticsDb.Str(r, 0) ?? "", AnalyticsDb.Str(r, 1) ?? "",
                               AnalyticsDb.Str(r, 2) ?? "", AnalyticsDb.Num(r, 3), AnalyticsDb.Num(r, 4)))
            ?? [];

        var purchases = AnalyticsDb.QueryOrNull(db,
            "SELECT doc_id, location_id, date, total FROM purchases",
            r => new PurchaseFact(AnalyticsDb.Str(r, 0) ?? "", AnalyticsDb.Str(r, 1) ?? "",
                                AnalyticsDb.Str(r, 2) ?? "", AnalyticsDb.Num(r, 3)))
            ?? [];

        // This query has no `?? []`, because null here is the signal for the receipts fallback.
        // Math.Abs turns an amount of -12.5 into 12.5.
        var refunds = AnalyticsDb.QueryOrNull(db,
            "SELECT location_id, date, amount FROM refunds",
            r => new RefundFact(AnalyticsDb.Str(r, 0) ?? "", AnalyticsDb.Str(r, 1) ?? "",
                              Math.Abs(AnalyticsDb.Num(r, 2))));

        return new FinanceDbRead(
            new FinanceFacts { Orders = orders, Items = items, Purchases = purchases },
            refunds);
    }

    /// <summary>The backend's finance schema also books each order's service charge,
    /// waiter and discounts — absent on an older backend's finance.db, which keeps
    /// the defaults.</summary>
    private static List<OrderFact> WithExtras(SqliteConnection db, List<OrderFact> orders)
    {
        // Each extras query builds a dictionary keyed by order id, and a repeated id keeps the
        // last row. Only rows with a non-empty waiter sub or name are read.
        var waiters = (AnalyticsDb.QueryOrNull(db,
                "SELECT order_id, waiter_sub, waiter_name FROM orders WHERE waiter_sub <> '' OR waiter_name <> ''",
                r => (r: AnalyticsDb.Str(r, 0) ?? "", sub: AnalyticsDb.Str(r, 1) ?? "", name: AnalyticsDb.Str(r, 2) ?? ""))
            ?? []).Aggregate(new Dictionary<string, (string, string)>(StringComparer.Ordinal),
            (m, w) => { m[w.r] = (w.sub, w.name); return m; });

        var service = (AnalyticsDb.QueryOrNull(db,
                "SELECT order_id, service_charge FROM orders WHERE service_charge > 0",
                r => (r: AnalyticsDb.Str(r, 0) ?? "", value: AnalyticsDb.Num(r, 1)))
            ?? []).Aggregate(new Dictionary<string, double>(StringComparer.Ordinal),
            (m, x) => { m[x.r] = x.value; return m; });

        // The discount is the sum of the three columns, for example 2 + 0 + 1.5 = 3.5. Only rows
        // with a positive part are read.
        var discounts = (AnalyticsDb.QueryOrNull(db,
                "SELECT order_id, discount_check + discount_coupon + discount_lines FROM orders WHERE discount_check > 0 OR discount_coupon > 0 OR discount_lines > 0",
                r => (r: AnalyticsDb.Str(r, 0) ?? "", value: AnalyticsDb.Num(r, 1)))
            ?? []).Aggregate(new Dictionary<string, double>(StringComparer.Ordinal),
            (m, x) => { m[x.r] = x.value; return m; });

        // When there are no extras at all, the same list instance is returned unchanged.
        if (waiters.Count == 0 && service.Count == 0 && discounts.Count == 0) return orders;
        return orders.Select(o =>
        {
            var hasWaiter = waiters.TryGetValue(o.Id, out var w);
            var hasService = service.TryGetValue(o.Id, out var sc);
            var hasDiscount = discounts.TryGetValue(o.Id, out var di);
            if (!hasWaiter && !hasService && !hasDiscount) return o;
            // An order that matches any map gets all four fields overwritten. A missing value
            // takes 0 from TryGetValue, or "" for the waiter.
            return o with
            {
                ServiceCharge = sc,
                Discount = di,
                WaiterSub = hasWaiter ? w.Item1 : "",
                WaiterName = hasWaiter ? w.Item2 : ""
            };
        }).ToList();
    }

    /// <summary>
    /// Columns are read by position, so they must follow the SELECT order. Column 5 is true when
    /// non-zero, and column 12 is read only when hasTip is set.
    /// </summary>
    private static OrderFact Order(SqliteDataReader r, bool hasTip)
        => new(
            AnalyticsDb.Str(r, 0) ?? "", AnalyticsDb.Str(r, 1) ?? "", AnalyticsDb.Str(r, 2) ?? "",
            AnalyticsDb.Int(r, 3), AnalyticsDb.Int(r, 4),
            AnalyticsDb.Int(r, 5) != 0,
            AnalyticsDb.Str(r, 6) ?? "", AnalyticsDb.Str(r, 7) ?? "", AnalyticsDb.Str(r, 8) ?? "",
            AnalyticsDb.Num(r, 9), AnalyticsDb.Num(r, 10), AnalyticsDb.Num(r, 11),
            hasTip ? AnalyticsDb.Num(r, 12) : 0);

    /// <summary>The receipt-reported refunds of one location — amounts normalised
    /// non-negative.</summary>
    private async Task<IReadOnlyList<RefundFact>> LoadReceiptRefundsAsync(
        string bucket, string ownerId, string locationId, CancellationToken ct)
    {
        var dbBytes = await TryReadAsync(bucket, $"users/{ownerId}/receipts/{locationId}/receipts.db", ct)
            .ConfigureAwait(false);
        if (dbBytes is null) return [];

        // A null result from ReadDatabase gives no refunds for this location.
        return AnalyticsDb.ReadDatabase(WorkDir, "receipts", dbBytes,
            (db) => ReadReceiptRefunds(db, locationId)) ?? [];
    }

    /// <summary>
    /// The location comes from the argument, not from the table. Only rows whose type is 'refund'
    /// are read, and their amounts are made non-negative.
    /// </summary>
    internal static IReadOnlyList<RefundFact> ReadReceiptRefunds(SqliteConnection db, string locationId)
        => AnalyticsDb.QueryOrNull(db, "SELECT date, total FROM receipts WHERE type='refund'",
            r => new RefundFact(locationId, AnalyticsDb.Str(r, 0) ?? "",
                                Math.Abs(AnalyticsDb.Num(r, 1)))) ?? [];
}
