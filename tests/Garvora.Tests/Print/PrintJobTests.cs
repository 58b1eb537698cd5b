/*
 * Runs the print runtime end to end with a file job store in a temp directory. A price label is
 * laid out and its EAN-13 bars are decoded back with ZXing. A device job is sent over TCP to a
 * local listener playing the printer. A PC job goes through a paired bridge stub until the bridge
 * presents a new certificate. Jobs enter through PrintAsync or EnqueueBytesAsync and are sent by
 * the loop after Start, or one pass at a time with RunOnceAsync.
 */
using System.Net;
using System.Net.Sockets;
using Garvora.LanBridge.Stub;
using Garvora.Print;
using Garvora.Print.Driver;
using Garvora.Print.Label;
using Garvora.Print.Queue;
using Garvora.Print.Render;
using Garvora.Print.Transport;
using ZXing.Common;
using ZXing.OneD;

namespace Garvora.Tests.Print;

public class PrintJobTests
{
    private static readonly LabelData Milk = new("Milk 3.2%", Price: "89.90", Unit: "pcs", BarcodeValue: "4006381333931");

    /// <summary>
    /// Every runtime gets its own temp directory, which is returned so a test can open the queue
    /// file written there.
    /// </summary>
    private static PrintRuntime Runtime(out string dir, string? deviceId = null)
    {
        dir = Directory.CreateTempSubdirectory("garvora-print").FullName;
        return PrintRuntime.CreateDefault(dir, new GridTextRasterizer(), deviceId);
    }

    private static LabelSettings PriceLabel(PrintRuntime rt) =>
        new(LabelTemplate.Price, 58, 40, rt.Spec.Fields(LabelTemplate.Price));

    [Fact]
    public void PriceLabelIsLaidOutWithAScannableBarcode()
    {
        using var rt = Runtime(out _);

        var img = rt.Preview(Milk, PriceLabel(rt), rt.OptionsFor(PrintTarget.Pc.Instance)!);

        // A 58 by 40 mm label at 8 dots per mm lays out as 464 by 320 dots.
        Assert.Equal((464, 320), (img.Width, img.Height));
        var bars = Assert.IsType<PlacedLinear>(Assert.Single(img.Codes));
        Assert.Equal(Symbology.Ean13, bars.Code.Symbology);
        // The row just below the bars' top edge is copied into a ZXing BitArray and decoded as an
        // EAN-13 row, which shows the drawn bars scan.
        var row = new BitArray(img.Width);
        for (int x = 0; x < img.Width; x++)
            if (img.Bitmap[x, bars.Y + 1]) row[x] = true;
        Assert.Equal("4006381333931", new EAN13Reader().decodeRow(bars.Y + 1, row, null).Text);
        // The price template shows the price and the name above the bars.
        Assert.True(Enumerable.Range(0, bars.Y).Count(y => !img.Bitmap.RowEmpty(y)) > 40);
    }

    [Fact]
    public async Task DeviceJobGoesOverTcpToThePrinterAndEndsDone()
    {
        // A listener on a free loopback port plays the printer. It reads everything the job writes
        // until the runtime closes the connection.
        var printer = new TcpListener(IPAddress.Loopback, 0);
        printer.Start();
        var received = Task.Run(async () =>
        {
            using var client = await printer.AcceptTcpClientAsync();
            using var bytes = new MemoryStream();
            await client.GetStream().CopyToAsync(bytes);
            return bytes.ToArray();
        });
        using var rt = Runtime(out var dir);
        rt.Setup.Update(s => s with
        {
            Printers = [new PrinterProfile("p1", "Shelf", TransportKind.Tcp,
                $"127.0.0.1:{((IPEndPoint)printer.LocalEndpoint).Port}", new PrinterOptions { Language = PrinterLanguage.Zpl })],
        });
        var seen = new List<JobStatus>();
        var finished = new TaskCompletionSource<PrintJob>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Changed passes the whole job list on each change. Only changes of status are kept, under
        // a lock, and a terminal status completes the wait.
        rt.Queue.Changed += jobs =>
        {
            var j = jobs.Single();
            lock (seen) if (seen.Count == 0 || seen[^1] != j.Status) seen.Add(j.Status);
            if (j.Status.IsTerminal()) finished.TrySetResult(j);
        };

        // The job is queued before Start, so the first status recorded is Queued. Two copies end
        // up as ^PQ2 in the ZPL bytes.
        var job = await rt.PrintAsync("Milk", Milk, PriceLabel(rt), 2, new PrintTarget.Device("p1"));
        rt.Start();
        // The test waits at most 15 seconds for the job to finish.
        var done = await finished.Task.WaitAsync(TimeSpan.FromSeconds(15));

        Assert.Equal([JobStatus.Queued, JobStatus.Sending, JobStatus.Done], seen);
        // The listener received exactly the job's bytes.
        Assert.Equal(job!.Bytes, await received);
        Assert.Contains("^PQ2", System.Text.Encoding.ASCII.GetString(done.Bytes));
        // The Done status is persisted to print/queue.json under the runtime's directory.
        Assert.Equal(JobStatus.Done, new FileJobStore(Path.Combine(dir, "print", "queue.json")).Load().Single().Status);
        printer.Stop();
    }

    [Fact]
    public async Task PairedBridgeTakesPcJobsUntilItsCertificateChanges()
    {
        await using var bridge = await LanBridgeStub.StartAsync("4321");
        using var rt = Runtime(out _, "tsd-1");

        // Start reaches the bridge with the right pin and holds its fingerprint for confirmation.
        // Confirm(true) is what saves the link into setup.
        await rt.BridgePair.Start(bridge.Host, bridge.Port, "4321");
        Assert.Equal(bridge.Fingerprint, rt.BridgePair.State.Confirm!.Fingerprint);
        await rt.BridgePair.Confirm(true);
        Assert.Null(rt.BridgePair.State.Error);
        Assert.Equal(bridge.Fingerprint, rt.Setup.State.Bridge!.Fingerprint);

        var first = await rt.PrintAsync("Milk", Milk, PriceLabel(rt), 1, PrintTarget.Pc.Instance);
        // One RunOnceAsync pass sends the due PC job through the bridge, which records it under
        // the job id.
        await rt.Queue.RunOnceAsync();
        Assert.Equal(JobStatus.Done, rt.Queue.Jobs.Single(j => j.Id == first!.Id).Status);
        Assert.Equal(first!.Bytes, bridge.Printed[first.Id]);

        // After the certificate changes, the saved fingerprint no longer matches. The next PC job
        // fails with ReasonCertChanged, is never printed, and the new fingerprint is offered in
        // CertChanged.
        bridge.RotateCertificate();
        var second = await rt.EnqueueBytesAsync("again", [1, 2, 3], PrintTarget.Pc.Instance);
        await rt.Queue.RunOnceAsync();

        var refused = rt.Queue.Jobs.Single(j => j.Id == second.Id);
        Assert.Equal((JobStatus.Failed, PrintRuntime.ReasonCertChanged), (refused.Status, refused.LastError));
        Assert.False(bridge.Printed.ContainsKey(second.Id));
        Assert.Equal(bridge.Fingerprint, rt.BridgePair.State.CertChanged!.Presented);
    }
}
