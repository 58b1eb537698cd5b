using Garvora.Print;
using Garvora.Print.Queue;
using Garvora.Print.Render;
using Garvora.Print.Spec;
using Garvora.Print.Transport;

namespace Garvora.Tests.Print;

public class PrintQueueRulesTests
{
    private static PrintJob Job(string id, PrintTarget target, JobStatus status = JobStatus.Queued, long at = 0) =>
        new(id, id, target, [1], at, status);

    [Fact]
    public async Task RetriesBackOffThenFailWhenTheBackoffRunsOut()
    {
        long now = 1_000;
        var queue = new PrintQueue(new MemoryJobStore(), _ => Task.FromResult<JobOutcome>(new JobOutcome.Retry("offline")),
            () => now, backoffMs: [100, 200]);
        await queue.EnqueueAsync(Job("a", PrintTarget.Pc.Instance));

        Assert.True(await queue.RunOnceAsync());
        Assert.Equal((JobStatus.Queued, 1, 1_100L, "offline"),
            (queue.Jobs[0].Status, queue.Jobs[0].Attempts, queue.Jobs[0].NextAttemptAt, queue.Jobs[0].LastError));
        Assert.False(await queue.RunOnceAsync()); // not due yet
        Assert.Equal(100, queue.NextDueIn());

        now = 1_100;
        await queue.RunOnceAsync();
        Assert.Equal(1_300L, queue.Jobs[0].NextAttemptAt);
        now = 1_300;
        await queue.RunOnceAsync();
        Assert.Equal((JobStatus.Failed, 3), (queue.Jobs[0].Status, queue.Jobs[0].Attempts));
        Assert.Null(queue.NextDueIn());
    }

    [Fact]
    public async Task AThrowingSenderIsRetriedAndATerminalJobCanBeResent()
    {
        var fail = true;
        var queue = new PrintQueue(new MemoryJobStore(),
            _ => fail ? throw new IOException("cable") : Task.FromResult<JobOutcome>(new JobOutcome.Fatal("jam")),
            () => 0, backoffMs: []);
        await queue.EnqueueAsync(Job("a", PrintTarget.Pc.Instance));

        await queue.RunOnceAsync();
        Assert.Equal((JobStatus.Failed, "cable"), (queue.Jobs[0].Status, queue.Jobs[0].LastError));

        fail = false;
        await queue.RetryAsync("a");
        Assert.Equal((JobStatus.Queued, 0), (queue.Jobs[0].Status, queue.Jobs[0].Attempts));
        await queue.RunOnceAsync();
        Assert.Equal("jam", queue.Jobs[0].LastError);
    }

    [Fact]
    public void RestartRequeuesPcJobsAndMarksInterruptedDeviceJobsUncertain()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("garvora-queue").FullName, "queue.json");
        new FileJobStore(path).Save([
            Job("pc", PrintTarget.Pc.Instance, JobStatus.Sending),
            Job("dev", new PrintTarget.Device("p1"), JobStatus.Sending),
            Job("old", PrintTarget.Pc.Instance, JobStatus.Done)]);

        var queue = new PrintQueue(new FileJobStore(path), _ => throw new InvalidOperationException(), () => PrintQueue.DayMs + 1);

        var byId = queue.Jobs.ToDictionary(j => j.Id);
        Assert.Equal(JobStatus.Queued, byId["pc"].Status);
        Assert.Equal((JobStatus.Uncertain, PrintQueue.Interrupted), (byId["dev"].Status, byId["dev"].LastError));
        Assert.Equal(JobStatus.Done, byId["old"].Status);
    }

    [Fact]
    public async Task FinishedJobsOlderThanADayArePrunedOnTheNextChange()
    {
        long now = 0;
        var store = new MemoryJobStore([Job("old", PrintTarget.Pc.Instance, JobStatus.Done)]);
        var queue = new PrintQueue(store, _ => Task.FromResult<JobOutcome>(JobOutcome.Done.Instance), () => now);

        now = PrintQueue.DayMs;
        await queue.EnqueueAsync(Job("new", PrintTarget.Pc.Instance, at: now));

        Assert.Equal(["new"], store.Saved.Select(j => j.Id));
    }

    [Fact]
    public void CorruptQueueFileLoadsEmptyAndBadEntriesAreSkipped()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("garvora-queue").FullName, "queue.json");
        File.WriteAllText(path, "{not json");
        Assert.Empty(new FileJobStore(path).Load());

        File.WriteAllText(path, """[{"id":"a","target":"pc","bytes":"AQ=="},{"id":"b","target":"tablet","bytes":"AQ=="},{"id":"c","target":"pc","bytes":"%%"}]""");
        var job = Assert.Single(new FileJobStore(path).Load());
        Assert.Equal(("a", JobStatus.Queued), (job.Id, job.Status));
    }

    private static PrintRuntime Runtime(Func<CancellationToken, Task<int?>>? localBridge = null) =>
        new(LabelLayoutSpec.Bundled(), new GridTextRasterizer(), new PrintSetupStore(), new MemoryJobStore(),
            localBridgePort: localBridge ?? (_ => Task.FromResult<int?>(null)));

    [Fact]
    public async Task JobsThatCannotBeSentStopWithAStableReason()
    {
        using var rt = Runtime();
        rt.Setup.Update(s => s with { Printers = [new PrinterProfile("bt", "BT", TransportKind.BtSpp, "00:11")] });

        var gone = await rt.EnqueueBytesAsync("gone", [1], new PrintTarget.Device("missing"));
        var bt = await rt.EnqueueBytesAsync("bt", [1], new PrintTarget.Device("bt"));
        var pc = await rt.EnqueueBytesAsync("pc", [1], PrintTarget.Pc.Instance);
        while (await rt.Queue.RunOnceAsync()) { }

        string? Reason(PrintJob j) => rt.Queue.Jobs.Single(x => x.Id == j.Id) is { Status: JobStatus.Failed } f ? f.LastError : null;
        Assert.Equal(PrintRuntime.ReasonNoPrinter, Reason(gone));
        Assert.Equal(PrintRuntime.ReasonTransportUnsupported, Reason(bt));
        Assert.Equal(PrintRuntime.ReasonNotPaired, Reason(pc));
        Assert.Null(rt.OptionsFor(new PrintTarget.Device("missing")));
    }

    [Fact]
    public async Task AnUnreachablePrinterIsRetriedNotFailed()
    {
        using var rt = Runtime();
        var closed = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        closed.Start();
        var port = ((System.Net.IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        rt.Setup.Update(s => s with { Printers = [new PrinterProfile("p", "P", TransportKind.Tcp, $"127.0.0.1:{port}")] });

        await rt.EnqueueBytesAsync("x", [1], new PrintTarget.Device("p"));
        await rt.Queue.RunOnceAsync();

        Assert.Equal((JobStatus.Queued, 1), (rt.Queue.Jobs[0].Status, rt.Queue.Jobs[0].Attempts));
        Assert.NotNull(rt.Queue.Jobs[0].LastError);
        Assert.False(await rt.CheckAsync(rt.Setup.State.Printers[0], 500));
    }
}
