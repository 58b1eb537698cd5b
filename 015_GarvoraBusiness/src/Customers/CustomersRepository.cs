using Garvora.Business.Analytics;
using Garvora.Business.Data;

using Garvora.Core.Config;

namespace Garvora.Business.Customers;

/// <summary>Wraps the snapshot set: the shared sync request, the customers database read, and the staged open. Every failure answers <c>null</c>.</summary>
public sealed class CustomersRepository(BusinessEnv env, Garvora.Business.Analytics.DbObjectReader read, string cacheDir)
{
    public string WorkDir { get; } = Path.Combine(cacheDir, "analytics", "customers");

    /// <summary>Customers exist on one circuit only; elsewhere the load answers null.</summary>
    public static bool IsAvailable(BrandInfo brand) => brand.Circuit == BrandCircuit.Aws;

    public async Task<IReadOnlyList<CustomerEntry>?> LoadAsync(CancellationToken ct = default)
    {
        // Only the Aws circuit carries customers; any other brand answers null before any sync
        // or download is attempted.
        if (!IsAvailable(env.Brand)) return null;
        string? owner = await env.OwnerIdAsync(ct).ConfigureAwait(false);
        // Without an owner id there is no storage path to read, so the load stops here.
        if (string.IsNullOrEmpty(owner)) return null;
        await AnalyticsDb.RequestSyncAsync(env, "/customers-sync", ct).ConfigureAwait(false);
        byte[] db;
        try { db = await read.Invoke("db.storage.example", "users/" + owner + "/customers/customers.db", ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested) { return null; }
        // The work directory is swept before each read so an earlier snapshot never mixes with the
        // new one.
        AnalyticsDb.Sweep(WorkDir);
        return AnalyticsDb.ReadDatabase(WorkDir, "customers", db, ReadDirectory);
    }

    /// <summary>One row per phone alias: name, counts and lifetime figures, the newest order first and by name within a tie. Empty when the table is gone.</summary>
    internal static IReadOnlyList<CustomerEntry>? ReadDirectory(Microsoft.Data.Sqlite.SqliteConnection db) =>
        AnalyticsDb.QueryOrNull(db,
            "SELECT c.customer_id, c.display_name, c.completed_count, c.total_count, c.cancelled_count, c.lifetime_spent, c.last_order_at, a.alias_key" +
            " FROM customer c JOIN alias a ON a.customer_id = c.customer_id AND a.kind = 'phone' ORDER BY c.last_order_at DESC, c.display_name",
            r =>
            {
                string id = AnalyticsDb.Str(r, 0) ?? "";
                string? name = Blank(AnalyticsDb.Str(r, 1));
                int completed = AnalyticsDb.Int(r, 2);
                int total = AnalyticsDb.Int(r, 3);
                int cancelled = AnalyticsDb.Int(r, 4);
                double spent = AnalyticsDb.Num(r, 5);
                string? last = Blank(AnalyticsDb.Str(r, 6));
                // Each phone alias yields its own row, so a customer with two phones appears
                // twice; the alias prefix is stripped before display.
                string phone = CustomersLogic.StripPhonePrefix(AnalyticsDb.Str(r, 7) ?? "");
                return new CustomerEntry(id, phone, name, completed, total, cancelled, spent, last);
            }) ?? [];

    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;
}
