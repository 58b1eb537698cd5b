using Garvora.Core.Config;
using Garvora.Core.Models;
using Garvora.Core.Platform;
using Garvora.Core.Session;
using Garvora.Core.Signal;
using Garvora.Core.Storage;
using System.Runtime.CompilerServices;

namespace Garvora.Sync;

/// <summary>
/// The shared journaled signal runtime (sync.md §4.1/§4.6): each host composes one of these over the device's
/// single command store, so the journal and sync queue are global to the device. It owns the durable <see cref="SyncEngine"/>
/// and boots it, feeds the connectivity <see cref="Status"/> from the journal, and exposes <see cref="Signals"/> for the
/// journaled signal path.
/// </summary>
public sealed class SyncRuntime : IDisposable
{
    private readonly ISessionProviding _sessions;
    private readonly InProcessWakeScheduler _inProcess;
    private readonly INetworkSignals? _networkSignals;
    private bool _started;
    private NetworkTrigger? _network;
    private readonly object _lock = new();

    /// <param name="timeoutMs">The foreground wait the <see cref="Signals"/> sink gives a bounded submit before answering <c>pending</c>.</param>
    /// <param name="wrapOrderTransport">Wraps the order signal transport; the wrapped transport is routed under the order-signal prefix.</param>
    public SyncRuntime(string surface, AppDataLayout layout, IS3Storing s3, ISessionProviding sessions, string appVersion = "0", string? installationId = null, ICommandStore? store = null, IReceiptReading? receipts = null, Func<string, string, string?>? grant = null, Func<ValueTask<bool>>? writerTrusted = null, IReadOnlyList<(string Prefix, ICommandTransport Transport)>? extraTransports = null, INetworkSignals? networkSignals = null, long timeoutMs = 6000, Func<ICommandTransport, ICommandTransport>? wrapOrderTransport = null)
    {
        _sessions = sessions;
        _networkSignals = networkSignals;
        // The scheduler is built with no drain and bound below only once an engine exists; without
        // a store it stays unbound, so Kick and RetryAsync reach no engine.
        _inProcess = new InProcessWakeScheduler(null);
        // An explicit installation id wins; otherwise the persisted per-install id is read or
        // created before the store opens, so the journal device is keyed the same across restarts.
        InstallationId = installationId ?? LoadInstallationId(layout);
        ICommandStore? chosen = store;
        if (chosen is null)
        {
            // A store-open failure is kept as OpenError rather than thrown, so the host still gets
            // a runtime whose Status reports one quarantined item with that reason.
            try
            {
                Directory.CreateDirectory(layout.Root);
                chosen = SqliteCommandStore.Open(layout);
            }
            catch (Exception e) { OpenError = e.Message; }
        }
        if (chosen is not null)
        {
            Store = chosen;
            // The actor needs the signed-in user; without one no command can be journaled or actor-bound.
            Func<ValueTask<CommandActor?>> actor = () => ActorAsync(sessions, grant);
            CommandJournal journal = new(chosen, new CommandDevice(InstallationId, surface, appVersion), actor);
            SessionReceiptAuth auth = new(sessions);
            ICommandTransport orderChannel = new SignalTransport(s3, receipts ?? new OpsReceiptHttp(auth), () => sessions.Brand.OrdersBucket, writerTrusted: writerTrusted);
            List<(string Prefix, ICommandTransport Transport)> transports = [];
            // Only a wrapped order transport is registered under the prefix; the unwrapped order
            // channel stays the fallback for any command no prefix matches.
            if (wrapOrderTransport is not null)
                transports.Add(("order-signal:", wrapOrderTransport(orderChannel)));
            if (extraTransports is not null)
                transports.AddRange(extraTransports);
            // With no prefixed transports the order channel is used directly, skipping the router.
            Transport = transports.Count > 0 ? new RoutedTransport(transports, orderChannel) : orderChannel;
            SyncEngine engine = new(journal, Transport, _inProcess);
            // Drain failures are swallowed so a failing wake never faults the scheduler; the
            // journal keeps the work for the next drain.
            _inProcess.Bind(async () => { try { await engine.DrainOnceAsync().ConfigureAwait(false); } catch (Exception) { } });
            Engine = engine;
        }
        // Engine is captured once so the sink's factory always returns the same engine, or always
        // null when the store failed.
        SyncEngine? captured = Engine;
        Signals = new JournaledSignals(() => captured, timeoutMs);
    }

    /// <summary>The durable sync engine, or <c>null</c> when the store could not be opened.</summary>
    public SyncEngine? Engine { get; }
    /// <summary>The journal/queue handle the host UI reads, or <c>null</c> when the store could not be opened.</summary>
    public CommandJournal? Journal => Engine?.Journal;
    /// <summary>The opened journal store, or <c>null</c> on failure.</summary>
    public ICommandStore? Store { get; }
    /// <summary>The store-open failure reason when <see cref="Store"/> is <c>null</c>; else <c>null</c>.</summary>
    public string? OpenError { get; }
    /// <summary>The journaled signal sink (platform.md §7.3).</summary>
    public JournaledSignals Signals { get; }
    /// <summary>The transport the engine sends journaled commands through.</summary>
    public ICommandTransport? Transport { get; }
    /// <summary>The device's journal/queue partition key (durable, device-owned).</summary>
    public string InstallationId { get; }

    /// <summary>
    /// Boot the engine, and on the first start also the network reconnect hint that re-drains on every
    /// offline→online transition. No-op when store-open failed.
    /// </summary>
    public async Task StartAsync()
    {
        SyncEngine? engine = Engine;
        if (engine is null)
            return;
        // The flag is set before the engine boots, so concurrent or repeated calls still boot the
        // engine each time but only the first one creates the network trigger.
        bool first;
        lock (_lock)
        {
            first = !_started;
            _started = true;
        }
        try
        {
            // Boot failures are swallowed; the reconnect hint is still installed on the first
            // start so a later online transition can retry the drain.
            await engine.StartAsync().ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
        if (!first)
            return;
        NetworkTrigger trigger = new(_networkSignals);
        lock (_lock)
            _network = trigger;
        // Fire-and-forget: the trigger callback never awaits, and OnNetworkAsync swallows its own
        // failures so nothing unobserved escapes.
        trigger.Start(() => { _ = OnNetworkAsync(engine); });
    }

    private static async Task OnNetworkAsync(SyncEngine engine)
    {
        try
        {
            await engine.OnNetworkAvailableAsync().ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Roll the per-identity move forward after sign-in/out or same-profile identity repair.</summary>
    public async Task OnIdentityChangedAsync()
    {
        if (Engine is null)
            return;
        try
        {
            await Engine.OnIdentityChangedAsync().ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
    }

    public void Kick() => _inProcess.Kick();

    /// <summary>
    /// The global connectivity signal derived purely from the journal (sync.md §6.2), or a degraded signal when the
    /// store could not be opened.
    /// </summary>
    public SyncStatus Status => Journal is { } j ? j.Status : new SyncStatus { Quarantined = 1, LastError = OpenError };

    /// <summary>
    /// The live connectivity signal (sync.md §6.2): the journal's status feed until cancelled, or the single
    /// degraded status when the store could not be opened.
    /// </summary>
    public async IAsyncEnumerable<SyncStatus> StatusUpdates([EnumeratorCancellation] CancellationToken ct = default)
    {
        // A missing journal yields the single degraded status and ends, rather than an empty or
        // endless stream.
        if (Journal is not { } journal)
        {
            yield return Status;
            yield break;
        }
        await foreach (SyncStatus status in journal.StatusUpdates(ct).ConfigureAwait(false))
            yield return status;
    }

    /// <summary>
    /// The queue a surface lists, built from the journal snapshot (sync.md §6.3). Empty when the store could not be
    /// opened or the snapshot failed.
    /// </summary>
    public async Task<IReadOnlyList<SyncQueueItem>> QueueAsync()
    {
        if (Journal is null)
            return [];
        try
        {
            return SyncQueueView.Items(await Journal.SnapshotAsync().ConfigureAwait(false));
        }
        catch (Exception)
        {
            return [];
        }
    }

    /// <summary>
    /// The operator's Cancel (sync.md §6.3): durably cancels what the journal still permits and returns the
    /// cancelled ids. Empty when nothing was cancelled or the store is unavailable.
    /// </summary>
    public async Task<IReadOnlyList<string>> CancelAsync(string operationId)
    {
        if (Journal is null)
            return [];
        try
        {
            return await Journal.CancelPendingAsync(operationId).ConfigureAwait(false);
        }
        catch (Exception)
        {
            return [];
        }
    }

    /// <summary>
    /// The dismiss/acknowledge action matching the item's kind (sync.md §6.3): rejected work is acknowledged, a conflict
    /// is resolved, a quarantined record is discarded. True when the journal accepted it; false otherwise or for an
    /// unavailable store.
    /// </summary>
    public async Task<bool> AcknowledgeAsync(SyncQueueItem item)
    {
        if (Journal is not { } journal)
            return false;
        try
        {
            // Any kind other than these three is not dismissable and returns false without
            // touching the journal.
            return item.Kind switch
            {
                SyncQueueKind.Rejected => await journal.AcknowledgeAsync(item.OperationId).ConfigureAwait(false),
                SyncQueueKind.Conflict => await journal.ResolveConflictAsync(item.OperationId).ConfigureAwait(false),
                SyncQueueKind.Quarantined => await journal.DiscardQuarantinedAsync(item.OperationId).ConfigureAwait(false),
                _ => false
            };
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// The Retry action (sync.md §6.3): asks the journal to retry one operation now and kicks a drain.
    /// </summary>
    public async Task RetryAsync(string operationId)
    {
        if (Journal is null)
            return;
        try
        {
            await Journal.RetryNowAsync(operationId).ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
        // The drain is kicked even when the retry call failed, so any work already due still gets
        // sent.
        _inProcess.Kick();
    }

    /// <summary>
    /// Which of the given ids the journal still holds open (sync.md §6.4). When the journal is unavailable or the
    /// lookup fails, every given id is treated as still open.
    /// </summary>
    public IReadOnlySet<string> StillOpen(IReadOnlySet<string> operationIds)
    {
        // Failures answer with every given id, so callers err toward treating work as still open
        // rather than done.
        if (Journal is null)
            return operationIds;
        try
        {
            return Journal.StillOpen(operationIds);
        }
        catch (Exception)
        {
            return operationIds;
        }
    }

    /// <inheritdoc cref="StillOpen"/>
    public Task<IReadOnlySet<string>> StillOpenAsync(IReadOnlySet<string> operationIds) =>
        Task.FromResult(StillOpen(operationIds));

    /// <summary>Tear down: stop the network hint, the wake scheduler and the store.</summary>
    public void Dispose()
    {
        // The trigger is read under the lock because StartAsync assigns it under the same lock
        // after an await.
        lock (_lock)
            _network?.Dispose();
        _inProcess.Dispose();
        (Store as IDisposable)?.Dispose();
    }

    /// <summary>The backend's cloud discriminator for a brand's circuit (platform.md §7.7).</summary>
    public static string CloudOf(BrandInfo brand) => brand.Circuit != BrandCircuit.Regional ? "aws" : "yc";

    /// <summary>
    /// The full actor for the signed-in user (sync.md "CommandActor"), with the optional <paramref name="grant"/>
    /// computed from the owner id and user sub. Returns <c>null</c> when nobody is signed in, the ids are unknown
    /// or the session lookup fails.
    /// </summary>
    public static async ValueTask<CommandActor?> ActorAsync(ISessionProviding sessions, Func<string, string, string?>? grant = null)
    {
        try
        {
            if (!await sessions.IsSignedInAsync().ConfigureAwait(false))
                return null;
            BrandInfo brand = sessions.Brand;
            string sub = await sessions.CurrentUserSubAsync().ConfigureAwait(false);
            string owner = await sessions.CurrentOwnerIdAsync().ConfigureAwait(false);
            // Both the owner and the user sub are required; either missing leaves no actor, so
            // nothing can be journaled.
            if (string.IsNullOrEmpty(sub) || string.IsNullOrEmpty(owner))
                return null;
            string? role = await sessions.CurrentRoleAsync().ConfigureAwait(false);
            // An empty role is normalised to null; the grant is computed only when a grant
            // function was given.
            return new CommandActor(CloudOf(brand), brand.Domain, owner, sub, string.IsNullOrEmpty(role) ? null : role, grant?.Invoke(owner, sub));
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The stable per-install id (sync.md "Journal identity"): generated once and persisted in the local app-data
    /// root, then reused (atomic write). Generated (and held for the session) when it cannot persist.
    /// </summary>
    public static string LoadInstallationId(AppDataLayout layout)
    {
        string path = Path.Combine(layout.Root, "installation-id");
        try
        {
            if (File.Exists(path))
            {
                string existing = File.ReadAllText(path).Trim();
                // An empty or whitespace-only file counts as absent and a fresh id is generated.
                if (existing.Length > 0)
                    return existing;
            }
        }
        catch (IOException)
        {
        }
        // Lowercase so the id compares equal however the platform formats a Guid.
        string id = Guid.NewGuid().ToString().ToLowerInvariant();
        try
        {
            Directory.CreateDirectory(layout.Root);
            string tmp = path + ".tmp";
            // Written to a temporary file and moved over the target so a reader never sees a
            // half-written id.
            File.WriteAllText(tmp, id);
            File.Move(tmp, path, overwrite: true);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
        // If persisting failed the fresh id is still returned, so it lasts only for this process
        // and a new one appears next start.
        return id;
    }
}

/// <summary>
/// The receipt authentication supplier: the caller's own ID token, brand API base and brand domain, read straight
/// off the shared session. A failing token lookup yields no token.
/// </summary>
public sealed class SessionReceiptAuth : IReceiptAuth
{
    private readonly ISessionProviding _sessions;

    public SessionReceiptAuth(ISessionProviding sessions) => _sessions = sessions;

    /// <inheritdoc />
    public ValueTask<string?> ApiBaseAsync() => ValueTask.FromResult<string?>(_sessions.Brand.ApiBase);

    /// <inheritdoc />
    public ValueTask<string?> BrandDomainAsync() => ValueTask.FromResult<string?>(_sessions.Brand.Domain);

    /// <inheritdoc />
    public async ValueTask<string?> IdTokenAsync()
    {
        try
        {
            return await _sessions.CurrentIdTokenAsync().ConfigureAwait(false);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
