/*
 * Tests the owner's customer and finance data as read from SQLite snapshots in a bucket. One test
 * writes a customers database directly and filters it through the controller's query. The other
 * places three orders through the venue's repository, runs the pipeline that builds the owner's
 * databases, and reads both databases back. Each test gets a fresh BusinessRig through the xUnit
 * async lifetime, and Reader sends repository downloads to the rig's transport.
 */
using System.Text.Json.Nodes;
using Garvora.Business.Analytics;
using Garvora.Business.Customers;
using Garvora.OrderPipeline.Stub;
using Garvora.Orders.Signals;
using Garvora.Tests.Auth;
using Microsoft.Data.Sqlite;

namespace Garvora.Tests.Business;

/// <summary>The owner's snapshots (finance.db, customers.db) read back from the bucket as the program reads them:
/// its <see cref="DbObjectReader"/> is the transport's object download.</summary>
[Collection(AuthCollection.Name)]
public sealed class AnalyticsJobTests : IAsyncLifetime
{
    private readonly BusinessRig _rig = new();
    public Task InitializeAsync() => _rig.InitializeAsync();
    public Task DisposeAsync() => _rig.DisposeAsync();

    /// <summary>
    /// Matches the repositories' read delegate, so they fetch snapshots the same way the program
    /// does.
    /// </summary>
    private DbObjectReader Reader => (bucket, key, ct) => _rig.Env.Transport.GetBytesAsync(bucket, key, ct);

    /// <summary>Writes a SQLite file from <paramref name="sql"/> and puts it at <paramref name="key"/>.</summary>
    private async Task PutDbAsync(string bucket, string key, string sql)
    {
        // A unique name under the rig root keeps each snapshot file apart.
        var file = Path.Combine(_rig.Root, Guid.NewGuid().ToString("N") + ".db");
        // Pooling is off and the connection closes at the end of the block, so the file is written
        // out and released before its bytes are read.
        using (var db = new SqliteConnection($"Data Source={file};Pooling=False"))
        {
            db.Open();
            using var cmd = db.CreateCommand();
            cmd.CommandText = sql;
            cmd.ExecuteNonQuery();
        }
        // The bucket is created first because the put goes straight to it.
        await _rig.Auth.CreateBucketAsync(bucket);
        await _rig.Env.Transport.PutBytesAsync(bucket, key, await File.ReadAllBytesAsync(file), "application/octet-stream");
    }

    [Fact]
    public async Task A_customer_is_found_by_name_or_phone()
    {
        var owner = await _rig.OwnerIdAsync();
        await PutDbAsync("db.storage.example", $"users/{owner}/customers/customers.db", """
            CREATE TABLE customer (customer_id TEXT, display_name TEXT, completed_count INT, total_count INT, cancelled_count INT,
              lifetime_spent REAL, last_order_at TEXT);
            CREATE TABLE alias (customer_id TEXT, kind TEXT, alias_key TEXT);
            INSERT INTO customer VALUES ('c1','Nino Beridze',5,6,1,310.5,'2030-03-10'), ('c2','Giorgi',1,1,0,20,'2030-03-01');
            INSERT INTO alias VALUES ('c1','phone','phone:+995555123456'), ('c2','phone','phone:+995599000111');
            """);
        // The controller loads through the repository's LoadAsync, and SetQuery filters All into
        // Shown without reloading.
        var repo = new CustomersRepository(_rig.Env, Reader, _rig.Root);
        var customers = new CustomersController(repo.LoadAsync);
        await customers.RefreshAsync();
        Assert.Equal(2, customers.All!.Count);

        customers.SetQuery("beridze");
        Assert.Equal("c1", Assert.Single(customers.Shown!).CustomerId);
        // A spaced part of a number must match the stored phone alias, and a query matching no
        // name or phone leaves Shown empty rather than null.
        customers.SetQuery("599 000");
        Assert.Equal("Giorgi", Assert.Single(customers.Shown!).DisplayName);
        customers.SetQuery("nobody");
        Assert.Empty(customers.Shown!);
    }

    [Fact]
    public async Task The_customers_and_finance_syncs_build_the_owners_databases_from_the_orders()
    {
        var owner = await _rig.OwnerIdAsync();
        var venue = new OrderActionsRepository(_rig.Owner.Storage, () => _rig.Brand.OrdersBucket);
        async Task PlaceAsync(string id, string status, string phone, string name, double price) => Assert.True((await venue.CreateOrderAsync("CAFE",
            id, new JsonObject
            {
                ["locationId"] = "loc-1", ["status"] = status, ["orderType"] = "dine_in", ["paymentMethod"] = "card",
                ["createdAt"] = "2030-03-12T09:30:00Z", ["customer"] = new JsonObject { ["name"] = name, ["phone"] = phone },
                ["items"] = new JsonArray(new JsonObject { ["itemId"] = "soup", ["itemName"] = "Soup", ["quantity"] = 2, ["totalPrice"] = price }),
            }, "loc-1")).Success);
        // Two orders share a phone written with spaces, and the stored customer phone has them
        // removed, giving +99555510.
        await PlaceAsync("o1", "completed", "+995 555 10", "Nino", 30);
        await PlaceAsync("o2", "cancelled", "+995 555 10", "Nino B.", 12);
        await PlaceAsync("o3", "completed", "+995 555 20", "Levan", 8);
        // Starting the pipeline processes the stored orders into the databases, and disposing it
        // at the end of the test stops it.
        await using var pipeline = new OrderPipelineStub(_rig.Auth.Http(), new Uri("https://s3.amazonaws.com/"), _rig.Brand.OrdersBucket,
            _rig.Brand.DataBucket, owner, new Uri(_rig.Brand.ApiBase)).Start();

        var customers = await new CustomersRepository(_rig.Env, Reader, _rig.Root).LoadAsync();
        var nino = Assert.Single(customers!, c => c.Phone == "+99555510");
        // Worked numbers: the shared phone has one completed order worth 30 and one cancelled
        // order worth 12, giving 1 completed, 2 total, 1 cancelled and 30 spent; the display name
        // comes from the second order.
        Assert.Equal(("Nino B.", 1, 2, 1, 30d), (nino.DisplayName, nino.CompletedCount, nino.TotalCount, nino.CancelledCount, nino.LifetimeSpent));
        Assert.Equal(2, customers!.Count);

        var facts = await new FinanceRepository(_rig.Env, Reader, _rig.Root).LoadAsync(["loc-1"]);
        Assert.Equal(3, facts!.Orders.Count);
        var summary = FinanceMath.Summarize(facts, FinanceMath.PeriodRange(FinanceMath.Period.D7, new DateOnly(2030, 3, 12)),
            _ => "GEL", "loc-1");
        // Over the seven-day window ending on the orders' day, the two completed orders count and
        // give 30 plus 8, which is 38 in GEL; the cancelled one is counted apart.
        Assert.Equal((2, 1, 38d), (summary.Orders, summary.CancelledCount, summary.RevenueByCurrency["GEL"]));
    }
}
