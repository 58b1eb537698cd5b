using System.Text.Json.Nodes;
using Garvora.Backend;
using Garvora.Core.Platform;
using Garvora.Core.Signal;
using Garvora.Sync;

namespace Garvora.Tests.Sync;

public sealed class CommandJournalTests
{
    [Fact]
    public async Task OfflineCommandIsKeptAcrossRestartThenSentAndFollowedToDone()
    {
        int port = SyncTestNet.FreePort();
        var baseUrl = new Uri($"http://127.0.0.1:{port}/");
        var layout = new AppDataLayout(SyncTestNet.TempDir());
        var sessions = new TestSessions(baseUrl);
        var bucket = new HttpOrdersBucket(baseUrl);
        string created, orphan;

        // Offline: nothing listens on the backend's port yet.
        using (var offline = new SyncRuntime("pos", layout, bucket, sessions, "1.0"))
        {
            var a = await offline.Signals.SubmitAsync(new SignalCommand(
                new SignalTarget.Order("orders", "A1", "create"), "order",
                new JsonObject { ["items"] = new JsonArray(new JsonObject { ["name"] = "Tea", ["qty"] = 1 }) }, LocationId: "L1"));
            var b = await offline.Signals.SubmitAsync(new SignalCommand(
                new SignalTarget.Order("orders", "B2", "update"), "order",
                new JsonObject { ["note"] = "no such order" }, LocationId: "L1"));
            Assert.Equal("pending", a.DeliveryStatus);
            Assert.Equal("pending", b.DeliveryStatus);
            created = a.OperationId!;
            orphan = b.OperationId!;
            Assert.Equal(2, offline.Status.Pending);
        }

        await using var app = BackendHost.Build($"http://127.0.0.1:{port}");
        await app.StartAsync();
        using var restarted = new SyncRuntime("pos", layout, bucket, sessions, "1.0");
        Assert.NotNull(restarted.Journal!.Get(created));
        var statuses = new List<SyncStatus>();
        restarted.Journal.StatusChanged += statuses.Add;

        var done = await restarted.Engine!.AwaitOutcomeAsync(created, 20_000);
        var refused = await restarted.Engine.AwaitOutcomeAsync(orphan, 20_000);

        Assert.IsType<AwaitOutcome.Applied>(done);
        Assert.Null(restarted.Journal.Get(created));
        Assert.Equal("order_not_found", Assert.IsType<AwaitOutcome.Rejected>(refused).Code);
        Assert.Contains(statuses, s => s.Submitted > 0);
        Assert.Equal(1, restarted.Status.Rejected);
        var item = Assert.Single(await restarted.QueueAsync());
        Assert.Equal(SyncQueueKind.Rejected, item.Kind);
        using var http = new HttpClient();
        Assert.Contains("Tea", await http.GetStringAsync(new Uri(baseUrl, "sync/orders/A1")));
    }
}
