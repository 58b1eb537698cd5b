using Garvora.Print.Bridge;
using Garvora.Print.Driver;
using Garvora.Print.Queue;
using Garvora.Print.Render;
using Garvora.Print.Spec;
using Garvora.Print.Transport;

namespace Garvora.Print;

/// <summary>Gom renderer, cấu hình máy in, hàng đợi in và bridge PC vào một chỗ.
/// Job in đi thẳng tới máy tại kho (TCP) hoặc qua bridge trên PC (PC-queue).
/// </summary>
public sealed class PrintRuntime : IDisposable
{
    /// <summary>Reason codes báo lên UI — 1 chỗ, UI không bịa.</summary>
    public const string ReasonNoPrinter = "no-printer";
    /// <summary>
    /// Reason codes are the stable strings the UI matches on; renaming one changes what the screen
    /// shows for every stored job that carries it.
    /// </summary>
    public const string ReasonNotPaired = "not-paired";
    public const string ReasonPcNoPrinter = "pc-no-printer";
    public const string ReasonCertChanged = "cert-changed";
    public const string ReasonTransportUnsupported = "transport-unsupported";

    private readonly Func<PrinterProfile, IPrinterTransport?> _transportFactory;
    private readonly Func<CancellationToken, Task<int?>> _localBridge;
    private readonly Func<long> _clock;
    private Task? _loop;
    private readonly CancellationTokenSource _cts = new();

    public PrintRuntime(
        LabelLayoutSpec spec,
        ITextRasterizer text,
        IPrintSetupStore setup,
        IPrintJobStore store,
        BridgePrintClient? bridge = null,
        string? deviceId = null,
        string? deviceName = null,
        Func<PrinterProfile, IPrinterTransport?>? transportFactory = null,
        Func<CancellationToken, Task<int?>>? localBridgePort = null,
        Func<long>? clock = null)
    {
        Spec = spec;
        Renderer = new LabelRenderer(spec, text);
        Setup = setup;
        Bridge = bridge ?? new BridgePrintClient();
        _transportFactory = transportFactory ?? DefaultTransport;
        // Without a paired bridge, the default looks for a bridge on this machine, with 600 passed
        // as its limit; a null port becomes ReasonNotPaired in SendAsync.
        _localBridge = localBridgePort ?? (ct => BridgePrintClient.FindLocalBridgeAsync(600, ct));
        _clock = clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        // The queue calls SendAsync for each job and uses the same clock as job creation, so tests
        // that inject a clock control both timestamps.
        Queue = new PrintQueue(store, SendAsync, _clock);
        BridgePair = new LanPairFlow<BridgeLink>(
            current: () => Setup.State.Bridge,
            fingerprintOf: link => link.Fingerprint,
            save: link => Setup.Update(s => s with { Bridge = link }),
            pairer: (host, port, pin, fp) => Bridge.PairAsync(host, port, pin, fp, deviceId, deviceName ?? Environment.MachineName));
    }

    /// <summary>Dựng runtime mặc định: {dataDir}/print/{setup.json, queue.json}.</summary>
    public static PrintRuntime CreateDefault(string dataDir, ITextRasterizer text, string? deviceId = null) =>
        new(
            LabelLayoutSpec.Bundled(),
            text,
            new PrintSetupStore(Path.Combine(dataDir, "print", "setup.json")),
            new FileJobStore(Path.Combine(dataDir, "print", "queue.json")),
            deviceId: deviceId);

    public LabelLayoutSpec Spec { get; }
    public LabelRenderer Renderer { get; }
    public IPrintSetupStore Setup { get; }
    public BridgePrintClient Bridge { get; }
    public PrintQueue Queue { get; }
    public LanPairFlow<BridgeLink> BridgePair { get; }

    /// <summary>Chạy vòng hàng đợi lần đầu; các lần sau chỉ đánh thức hàng đợi.</summary>
    public void Start()
    {
        // Only the first call starts the loop task; later calls just wake the queue, so Start can
        // be called repeatedly without running two loops.
        if (_loop is null) _loop = Queue.StartAsync(_cts.Token);
        else Queue.Kick();
    }

    /// <summary>Tuỳ chọn máy in cho đích — null nếu máy tại kho không còn trong cấu hình.</summary>
    public PrinterOptions? OptionsFor(PrintTarget target) => target switch
    {
        PrintTarget.Device d => Setup.State.Printers.FirstOrDefault(p => p.Id == d.PrinterId)?.Options,
        _ => new PrinterOptions { Language = Setup.State.PcLanguage, Dpi = Setup.State.PcDpi },
    };

    /// <summary>Preview = bitmap theo DPI và bề rộng tối đa của máy in (<see cref="PrinterOptions.MaxWidthDots"/>).</summary>
    public LabelImage Preview(Label.LabelData data, Label.LabelSettings settings, PrinterOptions opts) =>
        Renderer.Render(data, settings, opts.Dpi, opts.MaxWidthDots);

    /// <summary>Bytes lệnh in theo ngôn ngữ máy in.</summary>
    public byte[] Encode(Label.LabelData data, Label.LabelSettings settings, int copies, PrinterOptions opts)
    {
        // Unlike Preview, encoding passes NativeCodes, so the printed bitmap can differ from the
        // preview when the printer draws codes itself.
        var img = Renderer.Render(data, settings, opts.Dpi, opts.MaxWidthDots, opts.NativeCodes);
        return LabelDrivers.ForLanguage(opts.Language).Encode(img, copies, opts);
    }

    /// <summary>Xếp tem vào hàng đợi cho máy đích. Trả null nếu không tìm thấy máy in.</summary>
    public async Task<PrintJob?> PrintAsync(string title, Label.LabelData data, Label.LabelSettings settings, int copies, PrintTarget target)
    {
        var opts = OptionsFor(target);
        if (opts is null) return null;
        // Copies are clamped to 1..99, so 0 prints one copy and 250 prints 99. Rendering and
        // encoding run on the thread pool to keep the caller responsive.
        var bytes = await Task.Run(() => Encode(data, settings, Math.Clamp(copies, 1, 99), opts)).ConfigureAwait(false);
        return await EnqueueBytesAsync(title, bytes, target).ConfigureAwait(false);
    }

    /// <summary>Xếp bytes đã mã hoá sẵn vào hàng đợi.</summary>
    public Task<PrintJob> EnqueueBytesAsync(string title, byte[] bytes, PrintTarget target) => Queue.EnqueueAsync(new PrintJob(
        "lbl_" + Guid.NewGuid().ToString("N"), title, target, bytes, _clock()));

    /// <summary>Thử kết nối máy tại kho. True = máy TCP trả lời trong thời hạn.</summary>
    public async Task<bool> CheckAsync(PrinterProfile p, int timeoutMs = 1500, CancellationToken ct = default) =>
        p.Transport == TransportKind.Tcp && await TcpTransport.ProbeAsync(p.TcpHost, p.TcpPort, timeoutMs, ct).ConfigureAwait(false);

    /// <summary>Transport đúng loại cho profile (null = loại chưa hỗ trợ).</summary>
    public IPrinterTransport? TransportFor(PrinterProfile p) =>
        _transportFactory(p);

    /// <summary>
    /// Only TCP has a transport; any other kind returns null, which SendAsync reports as
    /// ReasonTransportUnsupported instead of retrying.
    /// </summary>
    private static IPrinterTransport? DefaultTransport(PrinterProfile p) => p.Transport switch
    {
        TransportKind.Tcp => new TcpTransport(p.TcpHost, p.TcpPort),
        _ => null,
    };

    /// <summary>Gửi 1 job do <see cref="PrintQueue"/> giao — outcome mang mã lỗi ổn định cho UI.</summary>
    internal async Task<JobOutcome> SendAsync(PrintJob job)
    {
        if (job.Target is PrintTarget.Device d)
        {
            var printer = Setup.State.Printers.FirstOrDefault(x => x.Id == d.PrinterId);
            // The printer may have been removed after the job was queued; retrying cannot help, so
            // the job stops.
            if (printer is null) return new JobOutcome.Fatal(ReasonNoPrinter);
            var transport = TransportFor(printer);
            if (transport is null) return new JobOutcome.Fatal(ReasonTransportUnsupported);
            // NotReached means nothing reached the printer and is retried. Broken means sending
            // started and may have partly printed, so it is marked Uncertain rather than retried
            // blindly.
            return (await transport.SendAsync(job.Bytes, _cts.Token).ConfigureAwait(false)) switch
            {
                SendResult.Sent => JobOutcome.Done.Instance,
                SendResult.NotReached n => new JobOutcome.Retry(n.Reason),
                SendResult.Broken b => new JobOutcome.Uncertain(b.Reason),
                _ => new JobOutcome.Retry("unknown"),
            };
        }

        // PC Queue: dùng bridge đã pair, không thì tìm bridge chạy trên chính máy này.
        var link = Setup.State.Bridge;
        if (link is null)
        {
            var port = await _localBridge(_cts.Token).ConfigureAwait(false);
            // No paired link and no local bridge found: the job stops with the same code as a
            // rejected pairing.
            if (port is null) return new JobOutcome.Fatal(ReasonNotPaired);
            link = BridgeLink.Loopback(port.Value);
        }

        // The job id goes to the bridge so a resend of the same job can come back Deduped, which
        // counts as done and does not print twice.
        return (await Bridge.PrintAsync(link, job.Id, job.Bytes, _cts.Token).ConfigureAwait(false)) switch
        {
            BridgePrintOutcome.Printed or BridgePrintOutcome.Deduped => JobOutcome.Done.Instance,
            BridgePrintOutcome.QueuedOnPc => JobOutcome.QueuedOnPc.Instance,
            BridgePrintOutcome.NoPrinter => new JobOutcome.Fatal(ReasonPcNoPrinter),
            BridgePrintOutcome.Rejected => new JobOutcome.Fatal(ReasonNotPaired),
            BridgePrintOutcome.CertChanged => new JobOutcome.Fatal(ReasonCertChanged),
            BridgePrintOutcome.Failed f => new JobOutcome.Retry(f.Reason),
            BridgePrintOutcome.Unreachable u => new JobOutcome.Retry(u.Reason),
            _ => new JobOutcome.Retry("unknown"),
        };
    }

    public void Dispose()
    {
        // Cancel first so an in-flight send and the queue loop stop, then wait at most two
        // seconds; cancellation surfacing as AggregateException is ignored.
        _cts.Cancel();
        BridgePair.Dispose();
        try { _loop?.Wait(TimeSpan.FromSeconds(2)); }
        catch (AggregateException) { }
        // The token source is disposed last, after nothing should be using its token.
        _cts.Dispose();
    }
}
