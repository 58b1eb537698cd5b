using System.Text.Json.Nodes;
using Garvora.Core.Platform;
using Garvora.Core.Session;

namespace Garvora.Sync;

/// <summary>
/// The app's LAN peer for one surface: binds a node to the current location scope over the platform
/// transport pair, bridges it to the command journal, and tears it down on suspend, stop or revocation.
/// </summary>
public sealed class LanRuntime : IDisposable
{
    public const string OrdersOpenKind = "orders-open";

    private readonly string _surface;
    private readonly string _installationId;
    private readonly CommandJournal? _journal;
    private readonly ICommandTransport? _transport;
    private readonly ISessionProviding _sessions;
    private readonly OfflineGrantClient _grants;
    private readonly string? _replicaDir;
    private readonly Func<LanTransportPair> _makeNetwork;
    private readonly Func<bool>? _charging;
    private readonly INetworkSignals? _networkSignals;
    private readonly LanNode.Timing? _timing;
    /// <summary>Feeds this node advertises: POS and KDS default to the open-order feed.</summary>
    private readonly IReadOnlyList<string> _feedKinds;
    private readonly BridgeRegistryClient? _registry;
    private readonly Func<ILanStation?>? _station;
    private readonly Action? _wake;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly LanChanges _changes = new();
    private readonly object _state = new();
    private string? _scopeKey;
    private string? _boundLocation;
    private bool _suspended;
    private LanNode? _node;
    private LanTransportPair? _pair;
    private LanJournalBridge? _bridge;
    private LanRelay? _relay;
    private LanBridgeFinder? _finder;
    private CancellationTokenSource? _pipeCts;
    private Task? _pipe;
    private NetworkTrigger? _netTrigger;
    /// <summary>
    /// Starts far in the past so the first throttle check passes: TickCount64 is never negative, so
    /// now minus this is about 4.6e18, well over 60000. Half of MinValue keeps that subtraction
    /// from overflowing.
    /// </summary>
    private long _relayScheduledAt = long.MinValue / 2;

    public LanRuntime(string surface, string installationId, CommandJournal journal, ICommandTransport transport,
                      ISessionProviding sessions, OfflineGrantClient grants, string replicaDir,
                      Func<LanTransportPair>? makeNetwork = null, Func<bool>? charging = null,
                      INetworkSignals? networkSignals = null, LanNode.Timing? timing = null,
                      IReadOnlyList<string>? feedKinds = null, BridgeRegistryClient? registry = null,
                      Func<ILanStation?>? station = null, Action? wake = null)
    {
        _surface = surface;
        _installationId = installationId;
        _journal = journal;
        _transport = transport;
        _sessions = sessions;
        _grants = grants;
        _replicaDir = replicaDir;
        _makeNetwork = makeNetwork ?? LanTransportPair.Platform;
        _charging = charging ?? LanPower.OnMains;
        _networkSignals = networkSignals;
        _timing = timing;
        // Other surfaces advertise no feeds unless the caller passes some.
        _feedKinds = feedKinds ?? (surface is "pos" or "kds" ? [OrdersOpenKind] : []);
        _registry = registry;
        _station = station;
        _wake = wake;
    }

    /// <summary>The seam the host wires: over the SyncRuntime driver, per-surface cache, grants and pipe directory.</summary>
    public static LanRuntime For(string surface, SyncRuntime sync, AppDataLayout layout,
                                 ISessionProviding sessions, OfflineGrantClient grants, BridgeRegistryClient? registry = null) =>
        new(surface, sync.InstallationId, sync.Journal!, sync.Transport!, sessions, grants,
            ReplicaDirOf(layout), registry: registry);

    /// <summary>Bridge registry client over the session's API base and current id token (null when the token can't be read).</summary>
    public static BridgeRegistryClient? RegistryFor(ISessionProviding sessions) => new(
        () => new ValueTask<string>(sessions.Brand.ApiBase),
        async () =>
        {
            try
            {
                return await sessions.CurrentIdTokenAsync().ConfigureAwait(false);
            }
            catch (Exception)
            {
                // A failed token read yields null rather than failing the registry call.
                return null;
            }
        });

    /// <summary>The replica directory under the app data root.</summary>
    public static string ReplicaDirOf(AppDataLayout layout) => Path.Combine(layout.Root, "lan");

    /// <summary>One bool per change notification, same contract as CommandJournal.StatusUpdates.</summary>
    public IAsyncEnumerable<bool> Updates(CancellationToken ct = default) => _changes.Stream(ct);

    public event Action Changed { add => _changes.Changed += value; remove => _changes.Changed -= value; }

    /// <summary>Last status; before the first bind (no scope) a peerless one.</summary>
    public LanStatus Status() => Current().Node?.Status() ?? new LanStatus();

    /// <summary>Whether the node reports a kitchen link.</summary>
    public bool HasPeers => Status().HasKitchenLink;

    /// Fires with a KDS draft received over LAN. Subscribe, then <see cref="BindAsync"/>.
    public event Action<JsonObject>? KdsDraftReceived;

    /// Offers a live typed draft to the bound node (no-op when none is bound).
    public void PublishKdsDraft(JsonObject draft) => Current().Node?.PublishKdsDraft(draft);

    /// <summary>The bound node's entries; empty when none is bound.</summary>
    public IReadOnlyList<LanEntry> Entries() => Current().Node?.Entries() ?? [];

    /// <summary>The bound node's bridge-held set; empty when none is bound.</summary>
    public IReadOnlySet<string> BridgeHeld() => Current().Node?.BridgeHeld() ?? new HashSet<string>();

    /// <summary>Overlay patches for the own journal records from the LAN overlay entries.</summary>
    public IReadOnlyDictionary<string, OrderOverlay.Patch> Patches(IReadOnlyList<CommandRecord> own, IReadOnlySet<string>? included = null) =>
        LanOverlay.Patches(own, OverlayEntries(), _installationId, included);

    /// <summary>Overlay entries of the last three days, capped in count.</summary>
    public IReadOnlyList<LanEntry> OverlayEntries() =>
        Current().Node?.OverlayEntries(_installationId, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 3L * 24 * 3600_000,
                                       10000) ?? [];

    /// <summary>
    /// Null when no node is bound.
    /// </summary>
    public LanFeedSnapshot? Feed(string kind = OrdersOpenKind) => Current().Node?.Feed(kind);

    /// <summary>The bound node's order documents; empty when none is bound.</summary>
    public IReadOnlyDictionary<string, LanOrderDoc> OrderDocs() =>
        Current().Node?.OrderDocs() ?? new Dictionary<string, LanOrderDoc>(StringComparer.Ordinal);

    /// <summary>Outcome of the last bridge discovery pass, for the Backoffice.</summary>
    public BridgeSearchOutcome? LastBridgeSearch { get { lock (_state) return _finder?.LastOutcome; } }

    public string SelfOrigin => _installationId;

    /// <summary>Binds the node to the given location (null or empty stops it).</summary>
    public async Task BindAsync(string? locationId)
    {
        // The gate serializes bind, suspend, resume and stop, so only one of them changes the node
        // at a time.
        await _gate.WaitAsync().ConfigureAwait(false);
        try { await BindLockedAsync(locationId).ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Caller must hold the gate.
    /// </summary>
    private async Task BindLockedAsync(string? locationId)
    {
        bool suspended;
        // The location is recorded before any early return, so a later resume re-binds it even if
        // this bind leaves the surface journal-only.
        lock (_state) { _boundLocation = locationId; suspended = _suspended; }
        var id = await CacheIdentity.CurrentAsync(_sessions).ConfigureAwait(false);
        var stationCandidate = string.IsNullOrEmpty(locationId) ? null : _station?.Invoke();
        // A station candidate is kept only when LanAuthV2.Unavailable reports no reason (null).
        ILanStation? station = stationCandidate is not null && LanAuthV2.Unavailable(
            stationCandidate, id?.OwnerId, locationId, _installationId) is null ? stationCandidate : null;
        // Without a location, or with neither a session identity nor a usable station, the node
        // stops but the replica is kept.
        if (string.IsNullOrEmpty(locationId) || (id is null && station is null))
        { await StopLockedAsync(wipeCurrent: false).ConfigureAwait(false); return; }
        // Station-only keys start with "station:", and StationOnly depends on that prefix.
        var key = id is not null
            ? id.Key(locationId) + StationScope(station)
            : $"station:{station!.Binding.Iss}:{station.Binding.Brand}:{station.Binding.OwnerId}:{station.Binding.LocationId}{StationScope(station)}";
        var (cur, running) = Current();
        // The same scope with a running node makes a repeat bind a no-op.
        if (key == cur && running is not null) return;
        await StopLockedAsync(wipeCurrent: cur is not null && cur != key).ConfigureAwait(false);   // scope switch drops the stale mirror
        if (suspended) { SetScope(key); return; }   // suspended: remember the scope, skip the node
        var auths = new List<ILanAuth>();
        if (station is not null)
            auths.Add(new LanAuthV2(station));
        if (id is not null)
        {
            // Fetches only when the grants need a refresh or hold no keys for this location. Any
            // fetch failure is swallowed.
            if (_grants.NeedsRefresh() || _grants.LanKeys(id.OwnerId, id.Sub, locationId) is null)
                try { await _grants.FetchAsync(_surface, locationId).ConfigureAwait(false); } catch (Exception) { }   // transient grant-service outage: keep the last keys
            var keys = _grants.LanKeys(id.OwnerId, id.Sub, locationId);
            var myGrant = _grants.TokenFor(id.OwnerId, id.Sub);
            // The key ring is built for the current UTC day.
            var at = keys is null ? null : LanKeyRing.Of(locationId, keys.Keys.Select(k => new LanKey(k.Id, k.Day, k.Bytes)), UtcDay());
            if (at is not null && myGrant is not null)
            {
                var persisted = _grants.Keys();
                // Issuer order: the key set's own issuer if non-empty, then the client's current
                // issuer, then a default picked by the identity's cloud.
                var iss = keys!.Iss is { Length: > 0 } s ? s : _grants.CurrentIssuer() ?? (id.Cloud == "yc" ? "garvora:yc" : "garvora:aws");
                // Both closures return values captured at bind time, not re-read later.
                var identity = new GrantLanIdentity(id.OwnerId, locationId, iss, () => myGrant, () => persisted);
                auths.Add(new LanAuthV1(at, identity));
            }
        }
        // No auth or no journal: the surface stays journal-only for this scope.
        var journal = _journal;
        if (auths.Count == 0 || journal is null) { SetScope(key); return; }
        // Leg construction is best-effort like the sockets it wraps: a platform seam that throws leaves the surface journal-only for this bind AND for every later one (cur == key).
        LanTransportPair? pair;
        try { pair = _makeNetwork(); }
        catch (Exception) { pair = null; }
        if (pair is null) { SetScope(key); return; }
        var file = ReplicaFile(key);
        ILanLogStore store = file is not null ? new FileLanLogStore(file) : new MemoryLanLogStore();
        // Registry lookups run only with a session identity, never for a station-only bind.
        var registry = id is not null ? _registry : null;
        var bridgeCache = BridgeCacheFile(key);
        // Bridge probing needs the pair to expose a probe. Otherwise discovery runs unwrapped.
        var search = pair.Probe is { } probe
            ? new LanBridgeFinder(_installationId, _surface, auths, pair.Discovery, probe,
                bridgeCache, registry is null ? null : token => registry.AddressesAsync(locationId, token), pair.Interfaces)
            : null;
        var discovery = search is not null ? new ProbingLanDiscovery(pair.Discovery, search) : (ILanDiscovery)pair.Discovery;
        var log = new LanLog(store);
        var node = new LanNode(_installationId, _surface, auths, pair.Network, discovery, log, charging: _charging, timing: _timing, grantLess: id is null, feedKinds: _feedKinds);
        var bridge = new LanJournalBridge(journal, node, _installationId, locationId, wake: _wake);
        var relay = _transport is not null ? new LanRelay(node, _transport, _installationId) : null;
        var cts = new CancellationTokenSource();
        var ct = cts.Token;
        var changes = _changes;   // handlers must not close over the runtime (Dispose clears it)
        var pipe = Task.WhenAll(
            // Node updates: re-sync on role flips, settle, then notify.
            Task.Run(async () =>
            {
                // Starting from null makes the first node update always run a full sync.
                LanRole? last = null;
                await foreach (var _ in node.Updates(ct).ConfigureAwait(false))
                {
                    if (ct.IsCancellationRequested) return;
                    var role = node.Status().Role;
                    if (role != last) { last = role; await bridge.SyncAsync().ConfigureAwait(false); }
                    await bridge.SettleFromPointAsync().ConfigureAwait(false);
                    changes.Fire();
                }
            }),
            Task.Run(async () =>
            {
                // Only this loop swallows cancellation. The node loop's cancellation surfaces
                // through the pipe task, and stop catches it.
                try
                {
                    await foreach (var _ in journal.StatusUpdates(ct).ConfigureAwait(false))
                    { if (ct.IsCancellationRequested) return; await bridge.SyncAsync().ConfigureAwait(false); }
                }
                catch (OperationCanceledException) { }
            }));
        // The node is published before it starts, so stop and the status readers can see it while
        // StartAsync runs.
        lock (_state)
        {
            _scopeKey = key; _node = node; _pair = pair; _bridge = bridge; _relay = relay;
            _finder = search; _pipeCts = cts; _pipe = pipe;
        }
        node.KdsDraftReceived += d => KdsDraftReceived?.Invoke(d);   // live subscriber → runtime event
        await node.StartAsync().ConfigureAwait(false);
        search?.Start();
        await bridge.SyncAsync().ConfigureAwait(false);
        _changes.Fire();
        WatchNetwork();
    }

    /// <summary>OS network-change events trigger <see cref="OnNetworkAvailable"/>. Started lazily on first bind.</summary>
    private void WatchNetwork()
    {
        NetworkTrigger watch;
        // Only one watcher per runtime, created on the first successful bind and released only by
        // Dispose.
        lock (_state) { if (_netTrigger is not null) return; _netTrigger = watch = new NetworkTrigger(_networkSignals); }
        watch.Start(() => OnNetworkAvailable(30_000));
    }

    /// <summary>Journal change → bridge sync, when a bridge is bound.</summary>
    public async Task OnJournalChangedAsync()
    {
        LanJournalBridge? bridge;
        lock (_state) bridge = _bridge;
        if (bridge is not null) await bridge.SyncAsync().ConfigureAwait(false);
    }

    /// <summary>Network-path change → one grace-delayed orphan relay pass (leader only,
    /// <see cref="LanRelay.RelayOrphansAsync"/>). Throttled to one per minute; best-effort.</summary>
    public void OnNetworkAvailable(long graceMs = 30_000)
    {
        var now = Environment.TickCount64;
        // Calls inside the 60 s window are dropped, not deferred. Example: calls at 0 s and 45 s
        // give one pass; a call at 61 s gives a second.
        lock (_state) { if (now - _relayScheduledAt < 60_000) return; _relayScheduledAt = now; }
        var me = _installationId;
        // Fire-and-forget. After the grace delay it uses whichever node and relay are bound at
        // that moment, and it does nothing if none is.
        _ = Task.Run(async () =>
        {
            await LanAsync.Sleep(graceMs).ConfigureAwait(false);
            LanNode? node; LanRelay? relay;
            lock (_state) { (node, relay) = (_node, _relay); }
            if (node is null || relay is null) return;
            var st = node.Status();
            if (st.Role != LanRole.Leader) return;             // followers delegate to the room leader
            // The live set is the current peers plus this installation, compared ordinally.
            try { await relay.RelayOrphansAsync(st.Peers.Append(me).ToHashSet(StringComparer.Ordinal)).ConfigureAwait(false); }
            catch (Exception) { /* best-effort: the next trigger or normal relay tick converges */ }
        });
    }

    /// <summary>Close/logout/inactive: leave the network, keep the replica and the scope so a resume
    /// continues; <see cref="ResumeAsync"/> re-binds.</summary>
    public async Task SuspendAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // With the flag set, a bind during suspension only records the scope and starts no
            // node.
            lock (_state) { _suspended = true; }
            await StopLockedAsync(wipeCurrent: false, keepScope: true).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    /// <summary>Foreground: re-bind the last location after a <see cref="SuspendAsync"/>.</summary>
    public async Task ResumeAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            bool was; string? loc;
            // Clearing the scope makes the re-bind see no current key, so it never wipes the
            // previous scope's replica, even when the key has changed.
            lock (_state) { was = _suspended; _suspended = false; if (was) _scopeKey = null; loc = _boundLocation; }
            // Resume without a prior suspend does nothing.
            if (was) await BindLockedAsync(loc).ConfigureAwait(false);     // fresh scope: refetch keys, start fresh
        }
        finally { _gate.Release(); }
    }

    /// <summary>Log out / location off / host dispose: the node, transports, discovery and pipes go away; wipe also drops the replica (grant clear path).</summary>
    public async Task StopAsync(bool wipe = false)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try { await StopLockedAsync(wipeCurrent: wipe).ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    public Task RevokedAsync() => StopAsync(wipe: true);

    /// <summary>
    /// Order matters: detach everything under the lock, cancel and drain the pipes, stop the node
    /// and release its store, then delete files.
    /// </summary>
    private async Task StopLockedAsync(bool wipeCurrent, bool keepScope = false)
    {
        LanNode? n; LanTransportPair? pair; LanBridgeFinder? finder; CancellationTokenSource? cts; Task? pipe; string? key;
        lock (_state)
        {
            (n, pair, finder) = (_node, _pair, _finder);
            _finder = null;
            (cts, pipe) = (_pipeCts, _pipe);
            key = _scopeKey;
            (_node, _pair, _bridge, _relay, _pipeCts, _pipe) = (null, null, null, null, null, null);
            // A wipe clears the scope unless the caller keeps it.
            if (!keepScope && wipeCurrent) _scopeKey = null;
        }
        // Without cancelling first, the await foreach loops never end and awaiting the pipe would
        // hang.
        if (cts is not null) await cts.CancelAsync().ConfigureAwait(false);
        if (pipe is not null) { try { await pipe.ConfigureAwait(false); } catch (Exception) { /* torn down underneath us */ } }
        cts?.Dispose();
        // Store released (a departing epoch's timer mustn't write) BEFORE the files go.
        if (n is not null) { if (wipeCurrent) n.Wipe(); n.Stop(); n.CloseStore(); }
        finder?.Stop();
        pair?.Discovery.Close();
        // The key was captured before it was cleared, so the wiped scope's files are still found.
        if (wipeCurrent && key is not null)
        {
            var file = ReplicaFile(key);
            if (file is not null) { FileLanLogStore.DeleteFiles(file); LanBridgeFinder.DeleteCache(BridgeCacheFile(key)); }
        }
        // Fires even when nothing was bound, so listeners re-read the now peerless status.
        _changes.Fire();
    }

    public void Dispose()
    {
        // The watcher is detached first, so no new relay pass is scheduled. A pending pass finds
        // no node and returns.
        NetworkTrigger? watch; lock (_state) { watch = _netTrigger; _netTrigger = null; }
        watch?.Dispose();
        // Stops without wiping, so the replica survives disposal.
        StopAsync().GetAwaiter().GetResult();
    }

    private (string? Key, LanNode? Node) Current()
    {
        lock (_state) return (_scopeKey, _node);
    }

    private void SetScope(string key)
    {
        lock (_state) _scopeKey = key;
    }

    /// <summary>One JSON replica file per scope key.</summary>
    internal string? ReplicaFile(string key) => _replicaDir is null ? null
        : Path.Combine(_replicaDir, LanCrypto.Hex(LanCrypto.Sha256(LanCrypto.Utf8(key)).AsSpan(0, 12)) + ".json");

    /// <summary>Per-scope bridge cache file, next to the replica.</summary>
    internal string? BridgeCacheFile(string key) => _replicaDir is null ? null
        : Path.Combine(_replicaDir, LanCrypto.Hex(LanCrypto.Sha256(LanCrypto.Utf8(key)).AsSpan(0, 12)) + ".bridges.json");

    /// <summary>
    /// Adding the station binding and its device epoch to the key gives each station binding its
    /// own replica for the same location.
    /// </summary>
    private static string StationScope(ILanStation? st) =>
        st?.Binding is { } b ? $"|v2:{b.InstallationId}:{b.DeviceEpoch}:{st.DeviceJkt}" : "";

    /// <summary>V2-only binding (no V1 key/grant): surfaces that need v1 identity cannot operate.</summary>
    public bool StationOnly
    {
        // True only while a node is actually running under a station-only key.
        get { lock (_state) return _scopeKey?.StartsWith("station:", StringComparison.Ordinal) == true && _node is not null; }
    }

    /// <summary>
    /// Invariant culture keeps the day string the same on every locale, so key days match.
    /// </summary>
    internal static string UtcDay(DateTimeOffset? at = null)
        => (at ?? DateTimeOffset.UtcNow).UtcDateTime.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
}
