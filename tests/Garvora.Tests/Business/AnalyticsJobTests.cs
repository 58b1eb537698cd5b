using Garvora.Business.Analytics;
using Garvora.Business.Customers;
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

    private DbObjectReader Reader => (bucket, key, ct) => _rig.Env.Transport.GetBytesAsync(bucket, key, ct);

    /// <summary>Writes a SQLite file from <paramref name="sql"/> and puts it at <paramref name="key"/>.</summary>
    private async Task PutDbAsync(string bucket, string key, string sql)
    {
        var file = Path.Combine(_rig.Root, Guid.NewGuid().ToString("N") + ".db");
        using (var db = new SqliteConnection($"Data Source={file};Pooling=False"))
        {
            db.Open();
            using var cmd = db.CreateCommand();
            cmd.CommandText = sql;
            cmd.ExecuteNonQuery();
        }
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
        var repo = new CustomersRepository(_rig.Env, Reader, _rig.Root);
        var customers = new CustomersController(repo.LoadAsync);
        await customers.RefreshAsync();
        Assert.Equal(2, customers.All!.Count);

        customers.SetQuery("beridze");
        Assert.Equal("c1", Assert.Single(customers.Shown!).CustomerId);
        customers.SetQuery("599 000");
        Assert.Equal("Giorgi", Assert.Single(customers.Shown!).DisplayName);
        customers.SetQuery("nobody");
        Assert.Empty(customers.Shown!);
    }
}
