/*
 * Tests the queue's rules with a controlled clock and chosen job stores. It covers what a restart
 * does to jobs left in Sending, how a corrupt or partly bad queue file loads, and which stable
 * reasons stop jobs that can't be sent. It also covers the backoff from first failure to Failed,
 * then the pruning of finished jobs after a day. The runtime reads its clock delegate for
 * timestamps, so a test moves time by assigning a local.
 */
using Garvora.Print;
using Garvora.Print.Queue;
using Garvora.Print.Render;
using Garvora.Print.Spec;
using Garvora.Print.Transport;

namespace Garvora.Tests.Print;

public class PrintQueueRulesTests
{
    /// <summary>
    /// Builds a job whose id doubles as its name, with a one-byte payload and the given status and
    /// time.
    /// </summary>
    private static PrintJob Job(string id, PrintTarget target, JobStatus status = JobStatus.Queued, long at = 0) =>
        new(id, id, target, [1], at, status);

    [Fact]
    public void RestartRequeuesPcJobsAndMarksInterruptedDeviceJobsUncertain()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("garvora-queue").FullName, "queue.json");
        // The store is seeded as if the app stopped partway through sending.
        new FileJobStore(path).Save([
            Job("pc", PrintTarget.Pc.Instance, JobStatus.Sending),
            Job("dev", new PrintTarget.Device("p1"), JobStatus.Sending),
            Job("old", PrintTarget.Pc.Instance, JobStatus.Done)]);

        // The clock is past a day, yet the old Done job survives loading, because pruning waits
        // for the queue's next change.
        using var rt = Runtime(new FileJobStore(path), () => PrintQueue.DayMs + 1);

        var byId = rt.Queue.Jobs.ToDictionary(j => j.Id);
        // A PC job caught in Sending is queued again, and the bridge dedupes a resent job id.
        Assert.Equal(JobStatus.Queued, byId["pc"].Status);
        // A device job caught mid-send may already have printed, so it is marked Uncertain with
        // the Interrupted reason instead of being sent again.
        Assert.Equal((JobStatus.Uncertain, PrintQueue.Interrupted), (byId["dev"].Status, byId["dev"].LastError));
        Assert.Equal(JobStatus.Done, byId["old"].Status);
    }

    [Fact]
    public void CorruptQueueFileLoadsEmptyAndBadEntriesAreSkipped()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("garvora-queue").FullName, "queue.json");
        // A file that isn't JSON loads as an empty queue rather than throwing.
        File.WriteAllText(path, "{not json");
        Assert.Empty(new FileJobStore(path).Load());

        // Of the three entries, the unknown target tablet and the invalid base64 payload are
        // skipped. The good entry loads, and with no status it is Queued.
        File.WriteAllText(path, """[{"id":"a","target":"pc","bytes":"AQ=="},{"id":"b","target":"tablet","bytes":"AQ=="},{"id":"c","target":"pc","bytes":"%%"}]""");
        var job = Assert.Single(new FileJobStore(path).Load());
        Assert.Equal(("a", JobStatus.Queued), (job.Id, job.Status));
    }

    /// <summary>The print runtime with no bridge paired or found on this machine.</summary>
    private static PrintRuntime Runtime(IPrintJobStore? store = null, Func<long>? clock = null) =>
        new(LabelLayoutSpec.Bundled(), new GridTextRasterizer(), new PrintSetupStore(), store ?? new MemoryJobStore(),
            localBridgePort: _ => Task.FromResult<int?>(null), clock: clock);

    [Fact]
    public async Task JobsThatCannotBeSentStopWithAStableReason()
    {
        using var rt = Runtime();
        // The only printer uses Bluetooth SPP, which this runtime does not send to.
        rt.Setup.Update(s => s with { Printers = [new PrinterProfile("bt", "BT", TransportKind.BtSpp, "00:11")] });

        var gone = await rt.EnqueueBytesAsync("gone", [1], new PrintTarget.Device("missing"));
        var bt = await rt.EnqueueBytesAsync("bt", [1], new PrintTarget.Device("bt"));
        var pc = await rt.EnqueueBytesAsync("pc", [1], PrintTarget.Pc.Instance);
        // RunOnceAsync returns true while it handled a due job, so looping until false drains the
        // queue.
        while (await rt.Queue.RunOnceAsync()) { }

        // Reason returns LastError only for a job that ended Failed, and null otherwise.
        string? Reason(PrintJob j) => rt.Queue.Jobs.Single(x => x.Id == j.Id) is { Status: JobStatus.Failed } f ? f.LastError : null;
        // A missing printer id, an unsupported transport and a PC job with no bridge each end
        // Failed with their own reason, with no backoff.
        Assert.Equal(PrintRuntime.ReasonNoPrinter, Reason(gone));
        Assert.Equal(PrintRuntime.ReasonTransportUnsupported, Reason(bt));
        Assert.Equal(PrintRuntime.ReasonNotPaired, Reason(pc));
        // A missing device has no printer options.
        Assert.Null(rt.OptionsFor(new PrintTarget.Device("missing")));

        // A stopped job sent again starts over with the full backoff.
        await rt.Queue.RetryAsync(gone.Id);
        // RetryAsync sets the status back to Queued, resets attempts to 0 and clears the error.
        Assert.Equal((JobStatus.Queued, 0, null), rt.Queue.Jobs.Single(j => j.Id == gone.Id) is var g ? (g.Status, g.Attempts, g.LastError) : default);
    }

    [Fact]
    public async Task AnUnreachablePrinterIsRetriedWithBackoffUntilItFailsAndADoneJobIsPrunedAfterADay()
    {
        long now = 1_000;
        var store = new MemoryJobStore([Job("old", PrintTarget.Pc.Instance, JobStatus.Done)]);
        using var rt = Runtime(store, () => now);
        // A stopped listener's port has nothing answering, so CheckAsync with a 500 ms wait
        // reports it unreachable.
        var closed = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        closed.Start();
        var port = ((System.Net.IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        rt.Setup.Update(s => s with { Printers = [new PrinterProfile("p", "P", TransportKind.Tcp, $"127.0.0.1:{port}")] });
        Assert.False(await rt.CheckAsync(rt.Setup.State.Printers[0], 500));

        var job = await rt.EnqueueBytesAsync("x", [1], new PrintTarget.Device("p"));
        PrintJob Sent() => rt.Queue.Jobs.Single(j => j.Id == job.Id);
        // The first attempt at 1000 fails. It keeps its error and schedules the next try at 3000,
        // 2000 ms later.
        Assert.True(await rt.Queue.RunOnceAsync());
        Assert.Equal((JobStatus.Queued, 1, 3_000L), (Sent().Status, Sent().Attempts, Sent().NextAttemptAt));
        Assert.NotNull(Sent().LastError);
        Assert.False(await rt.Queue.RunOnceAsync()); // not due yet
        // NextDueIn is the time left until the earliest due job: 3000 minus 1000.
        Assert.Equal(2_000, rt.Queue.NextDueIn());

        var waits = new List<long>();
        // Each pass jumps the clock to the job's next attempt and records the wait. Attempts 1 to
        // 5 wait 2, 5, 15, 30 and 60 seconds, and the sixth failure ends in Failed.
        while (Sent().Status == JobStatus.Queued)
        {
            waits.Add(Sent().NextAttemptAt - now);
            now = Sent().NextAttemptAt;
            await rt.Queue.RunOnceAsync();
        }
        Assert.Equal([2_000L, 5_000, 15_000, 30_000, 60_000], waits);
        Assert.Equal((JobStatus.Failed, 6), (Sent().Status, Sent().Attempts));
        // With no job waiting to be retried, NextDueIn is null.
        Assert.Null(rt.Queue.NextDueIn());

        // A finished job is kept for a day, then dropped on the queue's next change.
        Assert.Contains(store.Saved, j => j.Id == "old");
        // The old job's time is 0, so at DayMs it is a full day old.
        now = PrintQueue.DayMs;
        // Dismissing the failed job is the change that triggers pruning, and both it and the old
        // Done job leave the saved store.
        await rt.Queue.DismissAsync(job.Id);
        Assert.Empty(store.Saved);
    }
}
