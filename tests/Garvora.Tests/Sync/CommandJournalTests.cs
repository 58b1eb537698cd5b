/*
 * Checks that order commands submitted through SyncRuntime's signal API persist in the local
 * journal across a restart of the runtime, and leave it only when a receipt arrives. The first
 * runtime queues two commands while nothing processes the bucket. A second runtime over the same
 * data layout then starts alongside the order pipeline stub, which applies the create and rejects
 * the update to an unknown order, and the test checks the journal, status counters, queue and
 * stored order document.
 */
using System.Text.Json.Nodes;
using Garvora.Core.Platform;
using Garvora.Core.Signal;
using Garvora.OrderPipeline.Stub;
using Garvora.Sync;
using Garvora.Tests.Auth;

namespace Garvora.Tests.Sync;

/// <summary>
/// Shares the auth test collection, so xUnit runs these tests one after another with the other
/// auth-based tests, never in parallel with them.
/// </summary>
[Collection(AuthCollection.Name)]
public sealed class CommandJournalTests
{
    [Fact]
    public async Task AQueuedCommandIsKeptAcrossRestartThenConfirmedByItsReceipt()
    {
        await using var auth = await AuthRig.StartAsync();
        var owner = await auth.OwnerAsync();
        var brand = owner.Sessions.Brand;
        await auth.CreateBucketAsync(brand.OrdersBucket);
        await auth.CreateBucketAsync(brand.DataBucket);
        // Both runtimes use the same layout directory; that is where the journal survives the
        // restart.
        var layout = new AppDataLayout(SyncTestNet.TempDir());
        // Each call builds a new runtime over the same storage and sessions, with a 500 ms request
        // timeout.
        SyncRuntime Runtime() => new("pos", layout, owner.Storage, owner.Sessions, "1.0", timeoutMs: 500, http: auth.Http());
        string created, orphan;

        // The signals land in the bucket, but the pipeline has not run: no receipt yet, the commands stay queued.
        using (var first = Runtime())
        {
            var a = await first.Signals.SubmitAsync(new SignalCommand(
                new SignalTarget.Order("orders", "A1", "create"), "order",
                new JsonObject { ["items"] = new JsonArray(new JsonObject { ["name"] = "Tea", ["qty"] = 1 }) }, LocationId: "L1"));
            var b = await first.Signals.SubmitAsync(new SignalCommand(
                new SignalTarget.Order("orders", "B2", "update"), "order",
                new JsonObject { ["note"] = "no such order" }, LocationId: "L1"));
            Assert.Equal("pending", a.DeliveryStatus);
            Assert.Equal("pending", b.DeliveryStatus);
            created = a.OperationId!;
            orphan = b.OperationId!;
            Assert.Equal(2, first.Status.Waiting);
        }

        // Before StartAsync, the new runtime already sees the created command in the journal it
        // loaded from disk.
        using var restarted = Runtime();
        Assert.NotNull(restarted.Journal!.Get(created));
        await restarted.StartAsync();
        await using var pipeline = new OrderPipelineStub(auth.Http(), new Uri("https://s3.amazonaws.com/"), brand.OrdersBucket,
            brand.DataBucket, (await owner.Sessions.CurrentOwnerIdAsync())!, new Uri(brand.ApiBase)).Start();

        // Each await waits up to 20 s for the pipeline's receipt for that operation.
        var done = await restarted.Engine!.AwaitOutcomeAsync(created, 20_000);
        var refused = await restarted.Engine.AwaitOutcomeAsync(orphan, 20_000);

        Assert.IsType<AwaitOutcome.Applied>(done);
        // An applied command is removed from the journal. The rejected one is counted, stays in
        // the queue with kind Rejected, and carries the pipeline's error code.
        Assert.Null(restarted.Journal.Get(created));
        Assert.Equal("order_not_found", Assert.IsType<AwaitOutcome.Rejected>(refused).Code);
        Assert.Equal(1, restarted.Status.Rejected);
        Assert.Equal(SyncQueueKind.Rejected, Assert.Single(await restarted.QueueAsync()).Kind);
        Assert.Contains("Tea", await owner.Storage.DownloadTextAsync(brand.OrdersBucket, "ORDERS/A1.order.json"));
    }
}
