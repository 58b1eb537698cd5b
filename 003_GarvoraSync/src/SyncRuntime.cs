/*
 * Builds and owns the sync pipeline for one app surface. It opens or accepts a command store, and
 * only when one is available wires a journal, transports and a SyncEngine whose in-process wake
 * scheduler drains it. When no store opened, Engine and Journal stay null, the instance methods
 * that need them return neutral results, and Status reports one quarantined item carrying the open
 * error. StartAsync starts the engine on the thread pool and attaches a network trigger on the
 * first call only; Dispose releases that trigger, the scheduler and the store. Most calls swallow
 * engine and journal exceptions instead of throwing them to callers.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Garvora.Core.Platform;
using Garvora.Core.Session;
using Garvora.Core.Storage;

namespace Garvora.Sync;

public sealed class SyncRuntime : IDisposable
{
    private readonly ISessionProviding _sessions;
    private readonly InProcessWakeScheduler _inProcess;
    private readonly INetworkSignals? _networkSignals;
    /// <summary>
    /// Both flags are read and written only under _lock. _started keeps the network trigger to a
    /// single attachment, and _disposed stops a start that finishes late from storing a trigger
    /// after Dispose.
    /// </summary>
    private bool _started, _disposed;
    private NetworkTrigger? _network;
    private readonly object _lock = new();

    public SyncRuntime(string surface, AppDataLayout layout, IS3Storing s3, ISessionProviding sessions,
        string appVersion = "0", string? installationId = null, ICommandStore? store = null,
        IReceiptReading? receipts = null, Func<string, string, string?>? grant = null,
        Func<ValueTask<bool>>? writerTrusted = null,
        IReadOnlyList<(string Prefix, ICommandTransport Transport)>? extraTransports = null,
        INetworkSignals? networkSignals = null, long timeoutMs = 6000,
        Func<ICommandTransport, ICommandTransport>? wrapOrderTransport = null,
        PreparedStore? prepared = null, HttpClient? http = null)
    {
        _sessions = sessions;
        _networkSignals = networkSignals;
        _inProcess = new InProcessWakeScheduler();
        // An explicit installation id wins; otherwise one is read from, or created in, the app
        // data folder.
        InstallationId = installationId ?? LoadInstallationId(layout);

        var opened = store;
        // A store passed in is used as is and leaves OpenError null; otherwise a PreparedStore
        // from an earlier OpenStore call, or a fresh open, supplies both the store and the error.
        if (opened == null)
        {
            var prep = prepared ?? OpenStore(layout);
            opened = prep.Store;
            OpenError = prep.Error;
        }

        if (opened != null)
        {
            Store = opened;
            var device = new CommandDevice(InstallationId, surface, appVersion);
            // The actor is resolved through a delegate rather than now, so it reflects the session
            // at the moment the journal asks for it.
            var journal = new CommandJournal(opened, device, () => ActorAsync(_sessions, grant));
            SessionReceiptAuth auth = new(_sessions);
            // The receipts go through the session's transport when one is given, like every other call.
            var receiptHttp = receipts ?? new OpsReceiptHttp(auth, http);
            // The orders bucket is read through a delegate, so each use sees the brand current at
            // that time.
            var orders = new SignalTransport(s3, receiptHttp, () => _sessions.Brand.OrdersBucket,
                writerTrusted: writerTrusted);
            // A wrapped order transport is listed under "order-signal:" ahead of any extra routes;
            // with no routes at all the plain SignalTransport is used directly.
            var routes = new List<(string, ICommandTransport)>();
            if (wrapOrderTransport != null) routes.Add(("order-signal:", wrapOrderTransport(orders)));
            if (extraTransports != null) routes.AddRange(extraTransports);
            if (routes.Count > 0) Transport = new RoutedTransport(routes, orders);
            else Transport = orders;
            var engine = new SyncEngine(journal, Transport, _inProcess);
            // The scheduler's callback drains once and swallows any error, so a failed drain is
            // not thrown back into the scheduler.
            _inProcess.Bind(async () => { try { await engine.DrainOnceAsync().ConfigureAwait(false); } catch { } });
            Engine = engine;
        }

        // JournaledSignals is always created; when no store opened, its delegate returns null.
        SyncEngine? captured = Engine;
        Signals = new JournaledSignals(() => captured, timeoutMs);
    }

    public sealed record PreparedStore(ICommandStore? Store, string? Error, long OpenMs = 0);

    /// <summary>
    /// Creates the root folder and opens the SQLite store. Any exception yields a null store plus
    /// the exception's message, and the elapsed milliseconds are recorded either way, so the result
    /// can be prepared ahead of time and passed in as prepared.
    /// </summary>
    public static PreparedStore OpenStore(AppDataLayout layout)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            Directory.CreateDirectory(layout.Root);
            return new PreparedStore(SqliteCommandStore.Open(layout), null, sw.ElapsedMilliseconds);
        }
        catch (Exception ex) { return new PreparedStore(null, ex.Message, sw.ElapsedMilliseconds); }
    }

    public SyncEngine? Engine { get; }
    public CommandJournal? Journal => Engine?.Journal;
    public ICommandStore? Store { get; }
    /// <summary>Miks jagatud koobik ei avanenud; null kui avanes.</summary>
    public string? OpenError { get; }
    public JournaledSignals Signals { get; }
    public ICommandTransport? Transport { get; }
    public string InstallationId { get; }

    /// <summary>
    /// Completes at once when there is no engine; otherwise the start runs on the thread pool.
    /// </summary>
    public Task StartAsync()
        => Engine == null ? Task.CompletedTask : Task.Run(StartCoreAsync);

    private async Task StartCoreAsync()
    {
        if (Engine == null) return;
        bool first;
        lock (_lock) { first = !_started; _started = true; }
        // The engine is started on every call, and its errors are ignored.
        try { await Engine.StartAsync().ConfigureAwait(false); } catch { }
        // Later calls stop here, so repeated starts never attach a second network trigger.
        if (!first) return;
        var net = new NetworkTrigger(_networkSignals);
        lock (_lock)
        {
            // If Dispose already ran, the new trigger is neither stored nor started.
            if (_disposed) return;
            _network = net;
        }

        net.Start(() => OnNetworkAsync(Engine));
    }

    private static async Task OnNetworkAsync(SyncEngine engine)
    {
        try { await engine.OnNetworkAvailableAsync().ConfigureAwait(false); } catch { }
    }

    public async Task OnIdentityChangedAsync()
    {
        if (Engine == null) return;
        try { await Engine.OnIdentityChangedAsync().ConfigureAwait(false); } catch { }
    }

    public void Kick() => _inProcess.Kick();

    public SyncStatus Status => Journal?.Status ?? new SyncStatus { Quarantined = 1, LastError = OpenError };

    public async IAsyncEnumerable<SyncStatus> StatusUpdates([EnumeratorCancellation] CancellationToken ct = default)
    {
        // Without a journal the stream yields the fallback status once and then ends.
        if (Journal == null)
        {
            yield return Status;
            yield break;
        }
        await foreach (var status in Journal.StatusUpdates(ct).ConfigureAwait(false))
            yield return status;
    }

    public async Task<IReadOnlyList<SyncQueueItem>> QueueAsync()
    {
        if (Journal == null) return Array.Empty<SyncQueueItem>();
        // A failed snapshot reads as an empty queue.
        try { return SyncQueueView.Items(await Journal.SnapshotAsync().ConfigureAwait(false)); }
        catch { return Array.Empty<SyncQueueItem>(); }
    }

    public async Task<IReadOnlyList<string>> CancelAsync(string operationId)
    {
        if (Journal == null) return Array.Empty<string>();
        try { return await Journal.CancelPendingAsync(operationId).ConfigureAwait(false); }
        catch { return Array.Empty<string>(); }
    }

    public async Task<bool> AcknowledgeAsync(SyncQueueItem item)
    {
        var journal = Journal;
        if (journal == null) return false;
        try
        {
            // Rejected items are acknowledged, conflicts resolved and quarantined items discarded;
            // any other kind returns false.
            return item.Kind switch
            {
                SyncQueueKind.Rejected => await journal.AcknowledgeAsync(item.OperationId).ConfigureAwait(false),
                SyncQueueKind.Conflict => await journal.ResolveConflictAsync(item.OperationId).ConfigureAwait(false),
                SyncQueueKind.Quarantined => await journal.DiscardQuarantinedAsync(item.OperationId).ConfigureAwait(false),
                _ => false,
            };
        }
        catch { return false; }
    }

    public async Task RetryAsync(string operationId)
    {
        if (Journal == null) return;
        try { await Journal.RetryNowAsync(operationId).ConfigureAwait(false); } catch { }
        // The scheduler is kicked even when RetryNowAsync throws.
        _inProcess.Kick();
    }

    public IReadOnlySet<string> StillOpen(IReadOnlySet<string> operationIds)
    {
        // Without a journal, or on error, every id given is reported as still open.
        if (Journal == null) return operationIds;
        try { return Journal.StillOpen(operationIds); }
        catch { return operationIds; }
    }

    public Task<IReadOnlySet<string>> StillOpenAsync(IReadOnlySet<string> operationIds)
        => Task.FromResult(StillOpen(operationIds));

    public void Dispose()
    {
        // Runs under _lock so StartCoreAsync cannot store a trigger after this point.
        lock (_lock) { _disposed = true; _network?.Dispose(); }

        _inProcess.Dispose();
        (Store as IDisposable)?.Dispose();
    }

    /// <summary>
    /// Yc maps to "yc"; every other circuit maps to "aws".
    /// </summary>
    public static string CloudOf(Garvora.Core.Config.BrandInfo brand) => brand.Circuit switch
    {
        Garvora.Core.Config.BrandCircuit.Yc => "yc",
        _ => "aws",
    };

    /// <summary>
    /// Returns null when the user is not signed in, when sub or owner is empty, or on any
    /// exception. An empty role becomes null, and grant is called with owner first and then sub.
    /// </summary>
    public static async ValueTask<CommandActor?> ActorAsync(ISessionProviding sessions,
        Func<string, string, string?>? grant = null)
    {
        try
        {
            if (!await sessions.IsSignedInAsync().ConfigureAwait(false)) return null;
            var brand = sessions.Brand;
            var sub = await sessions.CurrentUserSubAsync().ConfigureAwait(false);
            var owner = await sessions.CurrentOwnerIdAsync().ConfigureAwait(false);
            if (string.IsNullOrEmpty(sub) || string.IsNullOrEmpty(owner)) return null;
            var role = await sessions.CurrentRoleAsync().ConfigureAwait(false);
            return new CommandActor(CloudOf(brand), brand.Domain, owner, sub,
                string.IsNullOrEmpty(role) ? null : role, grant?.Invoke(owner, sub));
        }
        catch { return null; }
    }

    public static string LoadInstallationId(AppDataLayout layout)
    {
        var filePath = Path.Combine(layout.Root, "installation-id");
        // An existing file is trimmed, so " abc \n" yields "abc"; an empty file or a read
        // IOException falls through to creating a new id.
        try { if (File.Exists(filePath)) { var existing = File.ReadAllText(filePath).Trim(); if (existing.Length > 0) return existing; } }
        catch (IOException) { }

        var created = Guid.NewGuid().ToString().ToLowerInvariant();
        try
        {
            Directory.CreateDirectory(layout.Root);
            // Writing to a temp file and then moving it means a partial write never replaces the
            // real file.
            var tmp = filePath + ".tmp";
            File.WriteAllText(tmp, created);
            File.Move(tmp, filePath, overwrite: true);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        // If writing failed, the new id still holds for this run but a new one is made next time.
        return created;
    }
}
