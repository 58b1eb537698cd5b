using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Core.Platform;
using Garvora.Core.Session;
using Garvora.Core.Support;

namespace Garvora.Sync;

/// <summary>
/// Host-side LAN owner (single instance per surface): picks the local authenticators (v1 grant
/// keys + the optional station v2 ring), opens the platform network, starts an <see cref="LanNode"/>, fans a <see cref="LanJournalBridge"/>
/// over the host journal, keeps the replica cursor-bound to the session scope and relays orphaned
/// journal pushes through cloud on the elected leader.
/// Every token/key read is read-through the grant client at use time: a fresh login re-scopes and
/// re-auths automatically (<see cref="BindAsync"/> is re-evaluated on every <see cref="RefreshIfNeededAsync"/>);
/// a revocation must explicitly <see cref="StopAsync"/> or <see cref="RevokedAsync"/>, which wipes the
/// node AND the persisted replica file.
/// </summary>
public sealed class LanRuntime : IDisposable
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly LanChanges _changes = new();
    private readonly string _surface;
    private readonly string _installationId;
    private readonly CommandJournal _journal;
    private readonly ICommandTransport _transport;
    private readonly ISessionProviding _sessions;
    private readonly OfflineGrantClient _grants;
    private readonly string? _replicaDir;
    private readonly Func<LanTransportPair> _makeNetwork;
    private readonly Func<bool> _charging;
    private readonly INetworkSignals? _networkSignals;
    private readonly LanNode.Timing? _timing;
    private readonly IReadOnlyList<string> _feedKinds;
    private readonly BridgeRegistryClient? _registry;
    private readonly Func<ILanStation?>? _station;
    private readonly Action? _wake;
    private readonly ISecretStore? _piiSecrets;
    private readonly LanStatusReporter? _statusReporter;
    private readonly Func<long> _clock;
    private readonly string _deviceLabel;
    private readonly string _appVersion;
    private readonly Func<string>? _networkTransport;
    private readonly long _maintenanceEveryMs;
    private readonly ICoreLog? _log;

    /// <summary>
    /// Windows paths compare case-insensitively, so two spellings of one logs folder share a logger
    /// there.
    /// </summary>
    private static readonly ConcurrentDictionary<string, RollingFileLog> FallbackLogs =
        new(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

    /// <summary>Default maintenance period (status/grant refresh).</summary>
    public const long MaintenanceEveryMsDefault = 60_000;
    /// <summary>Feed kind of the host's open-order docs mirrored to POS/KDS peers.</summary>
    public const string OrdersOpenKind = "orders-open";

    /// <summary>Keychain name prefix of the per-device LAN PII at-rest key; one key per scope id.</summary>
    public const string PiiSecretPrefix = "lan-pii-";
    /// <summary>
    /// SHA-256 of the UTF-8 scope key, with the first 12 bytes in hex: 24 characters, giving a
    /// 32-character name after the 8-character prefix. ReplicaFile and BridgeCacheFile use the same
    /// digest prefix, which lets WipePersistedPii rebuild this name from a replica filename alone.
    /// </summary>
    public static string PiiSecretKey(string scopeKey) =>
        PiiSecretPrefix + LanCrypto.Hex(LanCrypto.Sha256(LanCrypto.Utf8(scopeKey)).AsSpan(0, 12));

    /// <summary>Drop ONE scope's PII Keychain key (best-effort).</summary>
    public static void WipePiiSecret(ISecretStore? secrets, string scopeKey)
    {
        // Without a store or a scope key there is nothing to delete; failures are ignored.
        if (secrets is null || string.IsNullOrEmpty(scopeKey)) return;
        try { secrets.Delete(PiiSecretKey(scopeKey)); }
        catch (Exception) { }
    }

    /// <summary>
    /// Revocation backstop: remove every stopped-runtime path that can still contain encrypted PII
    /// or key material. The per-scope keys are recovered from the replica filenames
    /// (SHA-256(scopeKey) first 12 bytes); the secret directory sweep additionally covers orphan
    /// <c>.tmp</c> files from interrupted writes.
    /// </summary>
    public static void WipePersistedPii(
        string? dataRoot,
        string? replicaDir = null,
        ISecretStore? secrets = null,
        string? secretsDir = null,
        IEnumerable<string>? extraSecretKeys = null)
    {
        // Ordinal set: a key listed twice, or found through both replica files, is deleted once.
        var secretKeys = new HashSet<string>(StringComparer.Ordinal);
        if (extraSecretKeys is not null)
            foreach (var key in extraSecretKeys)
                // Restricting the prefix prevents "clear" from becoming an arbitrary Keychain deletion tool.
                if (key?.Trim() is { Length: > 0 } trimmed && trimmed.StartsWith(PiiSecretPrefix, StringComparison.Ordinal))
                    secretKeys.Add(trimmed);
        if (!string.IsNullOrWhiteSpace(replicaDir) && Directory.Exists(replicaDir))
            try
            {
                // The "*.json" pattern also returns the ".bridges.json" caches; they map to the
                // same per-scope key as the replica file.
                foreach (var file in Directory.EnumerateFiles(replicaDir, "*.json"))
                {
                    var key = TryPiiSecretKeyFromReplicaPath(file);
                    if (key is not null) secretKeys.Add(key);
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }

        // Keychain entries are deleted only when a store is passed; the file sweep below runs
        // regardless.
        if (secrets is not null)
            foreach (var key in secretKeys)
                try { secrets.Delete(key); }
                catch (Exception) { }

        // An explicit secretsDir wins over "<dataRoot>/secrets"; with neither given, the file
        // sweep is skipped.
        var root = !string.IsNullOrWhiteSpace(secretsDir)
            ? secretsDir
            : !string.IsNullOrWhiteSpace(dataRoot) ? Path.Combine(dataRoot, "secrets") : null;
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) return;
        try
        {
            // The wildcard may also return other names that merely start with ".bin"; the suffix
            // check below keeps only ".bin" and ".bin.tmp".
            foreach (var file in Directory.EnumerateFiles(root, "lan-pii-*.bin*"))
            {
                if (!file.EndsWith(".bin", StringComparison.OrdinalIgnoreCase) &&
                    !file.EndsWith(".bin.tmp", StringComparison.OrdinalIgnoreCase)) continue;
                try { File.Delete(file); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    internal static string? TryPiiSecretKeyFromReplicaPath(string filePath)
    {
        var name = Path.GetFileName(filePath);
        if (string.IsNullOrEmpty(name)) return null;
        // Replica files are <24 hex SHA-256 prefix>.json. Recover the corresponding
        // per-scope key without loading any replica contents.
        if (name.IndexOf('.') != 24) return null;
        // The dot must sit at index 24. This matches both "<24 hex>.json" and "<24
        // hex>.bridges.json", because IndexOf finds the first dot. Both files of one scope yield
        // the same key, and the caller's set deduplicates it.
        for (var i = 0; i < 24; i++)
        {
            var c = name[i];
            var isHex = c is (>= '0' and <= '9') or (>= 'a' and <= 'f') or (>= 'A' and <= 'F');
            if (!isHex) return null;
        }
        // Both letter cases pass the check above, so the name is lowercased before use as the
        // secret key.
        return PiiSecretPrefix + name[..24].ToLowerInvariant();
    }
    private readonly object _state = new();
    private string? _scopeKey;
    private string? _boundLocation;
    /// <summary>UTC-день (yyyy-MM-dd) выданных сейчас ключей; смена дня = перезабинд на свежие ключи.</summary>
    private string? _boundUtcDay;
    private bool _suspended;
    private bool _disabledByOwner;
    /// <summary>Latest cloud reachability for Status().</summary>
    private bool _cloudOnline;
    private int _cloudOnlinePeers;
    private string? _explicitTransport;
    private long? _noPeersSinceMs;
    /// <summary>Кэш grant-полей статуса (exp + право чтения PII), освежаемых из
    /// <see cref="BindLockedAsync"/>: <see cref="Status"/> остаётся синхронным и без сетевых вызовов.</summary>
    private long? _cachedGrantExpSec;
    private bool _cachedHasPiiRight;
    private LanNode? _node;
    private LanPiiStore? _piiStore;
    private LanTransportPair? _pair;
    private LanJournalBridge? _bridge;
    private LanRelay? _relay;
    private LanBridgeFinder? _finder;
    private CancellationTokenSource? _pipeCts;
    private Task? _pipe;
    private CancellationTokenSource? _maintCts;
    private Task? _maintLoop;
    private int _maintStarts;
    private NetworkTrigger? _netTrigger;
    /// <summary>
    /// Starts at long.MinValue / 2 so the first OnNetworkAvailable passes its throttle. With
    /// long.MinValue, the subtraction "anchor - _relayScheduledAt" would overflow for any positive
    /// tick count.
    /// </summary>
    private long _relayScheduledAt = long.MinValue / 2;

    public LanRuntime(
        string surface, string installationId, CommandJournal journal, ICommandTransport transport,
        ISessionProviding sessions, OfflineGrantClient grants, string? replicaDir,
        Func<LanTransportPair>? makeNetwork = null, Func<bool>? charging = null,
        INetworkSignals? networkSignals = null, LanNode.Timing? timing = null,
        IReadOnlyList<string>? feedKinds = null, BridgeRegistryClient? registry = null,
        Func<ILanStation?>? station = null, Action? wake = null, ISecretStore? piiSecrets = null,
        LanStatusReporter? statusReporter = null, Func<long>? clock = null, string? deviceLabel = null, string? appVersion = null,
        Func<string>? networkTransport = null, long? maintenanceEveryMs = null,
        ICoreLog? log = null)
    {
        (_surface, _installationId, _journal, _transport, _sessions, _grants, _replicaDir)
            = (surface, installationId, journal, transport, sessions, grants, replicaDir);
        _log = log;
        // The default platform network reports warnings through LogLan and forwards its changes to
        // the change stream.
        _makeNetwork = makeNetwork ?? (() => new LanTransportPair(new TcpLanNetwork(),
            new MdnsLanDiscovery(new MdnsLanDiscovery.Options { Log = m => LogLan(CoreLogLevel.Warning, m), OnStateChanged = _changes.Fire }),
            new TcpBridgeProbeConnector()));
        _charging = charging ?? LanPower.OnMains;
        _networkSignals = networkSignals;
        _timing = timing;
        // POS and KDS surfaces mirror open orders by default; other surfaces subscribe to no feed.
        _feedKinds = feedKinds ?? (surface is "pos" or "kds" ? [OrdersOpenKind] : []);
        _registry = registry;
        _station = station;
        _wake = wake;
        _piiSecrets = piiSecrets;
        _statusReporter = statusReporter;
        _clock = clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        _deviceLabel = deviceLabel ?? Environment.MachineName;
        _appVersion = appVersion ?? "";
        _networkTransport = networkTransport;
        // Clamped to at least 1 ms, so Task.Delay never receives zero or a negative period.
        _maintenanceEveryMs = Math.Max(1, maintenanceEveryMs ?? MaintenanceEveryMsDefault);
        // Event-driven enforcement: when any grant reports pointNetworkDisabled the runtime
        // stops + wipes the LAN without waiting for the next status reply.
        _grants.PointNetworkDisabledReceived += OnPointNetworkDisabled;
    }

    /// <summary>Фабрика <see cref="LanStatusReporter"/> для хост-компоновки.</summary>
    public static LanStatusReporter StatusReporterFor(
        ISessionProviding sessions, HttpClient? http = null) =>
        LanStatusReporter.ForSession(sessions, http);

    /// <summary>Host wiring: creates the per-surface <see cref="LanRuntime"/> from the host's
    /// <see cref="SyncRuntime"/> + layout with the platform default network.</summary>
    public static LanRuntime For(string surface, SyncRuntime sync, AppDataLayout layout, ISessionProviding sessions,
        OfflineGrantClient grants, BridgeRegistryClient? registry = null, ICoreLog? log = null) =>
        new(surface, sync.InstallationId, sync.Journal, sync.Transport, sessions, grants, ReplicaDirOf(layout), registry: registry, log: log);

    /// <summary>Bridge-discovery registry client bound to the live api-base and id token of the
    /// session; discovery degrades to "no registry addresses" on token failure.</summary>
    public static BridgeRegistryClient? RegistryFor(ISessionProviding sessions) => new(
        apiBase: () => ValueTask.FromResult(sessions.Brand.ApiBase),
        idToken: async () =>
        {
            // A token failure yields null, so discovery continues without registry addresses.
            try { return await sessions.CurrentIdTokenAsync().ConfigureAwait(false); }
            catch (Exception) { return null; }
        });

    /// <summary>Persistent replica dir (cursors + log) under the app layout.</summary>
    public static string? ReplicaDirOf(AppDataLayout layout) => Path.Combine(layout.Root, "lan");

    /// <summary>App-lifetime change signal: fires after any runtime state change. Consumers read
    /// <c>Status()/Entries()</c> after the signal, never off the signal value.</summary>
    public IAsyncEnumerable<bool> Updates(CancellationToken ct = default) => _changes.Stream(ct);

    public event Action? Changed
    {
        add => _changes.Changed += value;
        remove => _changes.Changed -= value;
    }

    public LanStatus Status()
    {
        // Self-consistent snapshot: node + reachability flags captured under the state lock.
        LanNode? node;
        bool disabled, cloudOnline;
        int onlinePeers;
        string? explicitTransport;
        long? noPeersSinceMs;
        long? cachedExp;
        bool cachedPiiRight;
        lock (_state)
        {
            node = _node;
            disabled = _disabledByOwner;
            cloudOnline = _cloudOnline;
            onlinePeers = _cloudOnlinePeers;
            explicitTransport = _explicitTransport;
            noPeersSinceMs = _noPeersSinceMs;
            cachedExp = _cachedGrantExpSec;
            cachedPiiRight = _cachedHasPiiRight;
        }
        // Without a node, a minimal status with the local tier is built so diagnostics still run.
        var s = node?.Status() ?? new LanStatus
        {
            NodeId = _installationId, Surface = _surface,
            Tier = LanRank.Tier(_surface, _charging(), false),
        };
        var now = _clock();
        // grant-поля статуса — из КЭША, синхронно (UI дёргает без await)
        var grantExp = s.GrantExpSec ?? cachedExp;
        var hasPii = s.HasPiiRight || cachedPiiRight;
        // Joined means a node exists and the grant, in seconds, has not expired. For example, with
        // now = 1_700_000_000_500 ms and exp = 1_700_000_000 s, the device is not joined. A
        // missing exp counts as joined.
        var joined = node is not null && (grantExp is null || now / 1000 < grantExp);
        // Platform-supplied network provider value, else a best-effort local adapter classification.
        var transport = explicitTransport ?? _networkTransport?.Invoke() ?? LanNetworkTransport.DetectCurrent();
        // The classifier returns the next no-peers start time, which is written back below so the
        // isolation grace timer persists across calls.
        var iso = LanDiagnostics.DetectIsolated(new LanDiagnostics.IsolatedInput(
            LanEnabled: node is not null && !disabled,
            DisabledByOwner: disabled,
            GrantValid: joined,
            LocalNetworkDenied: false,
            CloudOnline: cloudOnline,
            CloudOnlinePeers: onlinePeers,
            LanPeerCount: s.Peers.Count,
            NetworkTransport: transport,
            NoPeersSinceMs: noPeersSinceMs,
            NowMs: now,
            DiscoveryUnavailable: s.DiscoveryError is not null));
        // feed the grace timer back
        lock (_state) if (_noPeersSinceMs != iso.NextNoPeersSinceMs) _noPeersSinceMs = iso.NextNoPeersSinceMs;
        return s with { CloudOnline = cloudOnline, NetworkTransport = transport, Isolated = iso.Isolated, Reason = iso.Reason, GrantExpSec = grantExp, HasPiiRight = hasPii };
    }

    /// <summary>
    /// Cloud reachability feed for the diagnostics classifier. When <paramref name="cloudOnlinePeers"/>
    /// is supplied it updates the count of other LAN devices online for this location;
    /// <paramref name="networkTransport"/> overrides the detected transport class.
    /// </summary>
    public void UpdateCloudReachability(
        bool cloudOnline, int? cloudOnlinePeers = null, string? networkTransport = null)
    {
        lock (_state)
        {
            _cloudOnline = cloudOnline;
            // A negative peer count is stored as zero; a null count leaves the previous value.
            if (cloudOnlinePeers is { } n) _cloudOnlinePeers = Math.Max(0, n);
            if (networkTransport is not null) _explicitTransport = networkTransport;
        }
        _changes.Fire();
    }

    // ---- LAN status reporting + enforcement ----

    /// <summary>POST /v1/lan/status + enforcement: revoked → stop + wipe via <see cref="RevokedAsync"/>;
    /// disabled by owner → stop + wipe keys/PII/replica; re-enabled → fresh grant + node start.
    /// null — не отправлено (нет репортёра/локации/токена или сбой).</summary>
    public async Task<LanStatusReportReply?> ReportStatusAsync(
        bool force = false, CancellationToken ct = default)
    {
        if (_statusReporter is null) return null;
        string? loc; LanNode? node;
        lock (_state) { loc = _boundLocation; node = _node; }
        if (string.IsNullOrEmpty(loc)) return null;
        var token = _grants.CurrentToken();
        if (string.IsNullOrEmpty(token)) return null;
        var status = Status();
        var caps = node?.Caps ?? LanCaps.Default;
        var reply = await _statusReporter.ReportAsync(
            token, loc, status, _deviceLabel, _appVersion, caps, force, ct).ConfigureAwait(false);
        if (reply is null) return null;
        bool owner, sus;
        lock (_state) { owner = _disabledByOwner; sus = _suspended; }
        var decision = LanDiagnostics.ClassifyStatusReply(
            owner, httpStatus: reply.Revoked ? 403 : 200, errorCode: reply.Revoked ? "revoked" : null,
            enabled: reply.Revoked ? null : reply.Enabled);
        if (decision.Action == "revoke_and_wipe")
        {
            LogLan(CoreLogLevel.Warning, "lan status: server returned 403 revoked — stopping node and wiping keys/PII/replica");
            await RevokedAsync().ConfigureAwait(false);
            return reply;
        }
        // cloud state only from a completed success report
        bool rebind;
        lock (_state)
        {
            _cloudOnline = true;
            _cloudOnlinePeers = reply.OnlineOtherPeers;
            // A fresh grant is requested only when the device is not suspended and still has a
            // bound location; a revoke in between clears the location.
            rebind = decision.RequestFreshGrant && !sus && !string.IsNullOrEmpty(_boundLocation);
            if (decision.Action == "disable_and_wipe") _disabledByOwner = true;
            else if (rebind) _disabledByOwner = false;
        }
        if (decision.Action == "disable_and_wipe")
        {
            LogLan(CoreLogLevel.Warning, "lan status: disabled by owner (enabled=false) — stopping node and wiping keys/PII/replica");
            _grants.MarkPointNetworkDisabled();
            await StopNodeOnlyAsync(wipe: true).ConfigureAwait(false);
            return reply;
        }
        if (rebind)
        {
            LogLan(CoreLogLevel.Info, "lan status: re-enabled by owner (enabled=true) — re-fetching grant and starting node");
            // BindAsync takes _gate. SemaphoreSlim is not reentrant, so ReportStatusAsync must
            // never be called while holding the gate. The same applies to RevokedAsync, which goes
            // through StopCoreAsync.
            await BindAsync(loc).ConfigureAwait(false);
        }
        _changes.Fire();
        return reply;
    }

    // ---- session-facing verbs ----

    /// <summary>Есть ли связь с кухней (другая нода).</summary>
    public bool HasPeers => Status().HasKitchenLink;

    /// <summary>A verified KDS draft arrived from a peer. Bus-thread handler: the subscriber must
    /// be cheap.</summary>
    public event Action<JsonObject>? KdsDraftReceived;

    /// <summary>Cast a KDS draft to other nodes.</summary>
    public void PublishKdsDraft(JsonObject draft) => Current().Item2?.PublishKdsDraft(draft);

    /// <summary>Cast an order-accept claim. Returns whether a carrier took it.</summary>
    public bool PublishOrderAcceptClaim(LanWaiterFrames.OrderAcceptClaim claim) =>
        Current().Item2?.PublishOrderAcceptClaim(claim) ?? false;

    /// <summary>A waiter hall patch arrived from a peer.</summary>
    public event Action<LanWaiterFrames.HallPatch>? HallPatchReceived;

    /// <summary>A stoplist patch arrived from a peer.</summary>
    public event Action<LanWaiterFrames.StoplistPatch>? StoplistPatchReceived;

    /// <summary>An order-accept claim arrived from a peer.</summary>
    public event Action<LanWaiterFrames.OrderAcceptClaim>? OrderAcceptClaimReceived;
    /// <summary>A waiter presence frame arrived from a peer.</summary>
    public event Action<LanWaiterFrames.WaiterPresence>? WaiterPresenceReceived;

    /// <summary>Сообщение внутреннего чата смены пришло от пира.</summary>
    public event Action<LanWaiterFrames.ChatMsg>? ChatMsgReceived;

    /// <summary>A reservation snapshot arrived from a peer.</summary>
    public event Action<LanWaiterFrames.ReservationSnap>? ReservationSnapReceived;

    /// <summary>A ticket delta arrived from a peer.</summary>
    public event Action<LanWaiterFrames.TicketDelta>? TicketDeltaReceived;

    /// <summary>Cast a waiter hall frame. Returns whether a carrier took it.</summary>
    public bool PublishHallPatch(LanWaiterFrames.HallPatch patch) =>
        Current().Item2?.PublishHallPatch(patch) ?? false;

    /// <summary>Cast a stoplist frame (see <see cref="StoplistPatchReceived"/>).</summary>
    public bool PublishStoplistPatch(LanWaiterFrames.StoplistPatch patch) =>
        Current().Item2?.PublishStoplistPatch(patch) ?? false;

    public bool PublishWaiterPresence(LanWaiterFrames.WaiterPresence presence) =>
        Current().Item2?.PublishWaiterPresence(presence) ?? false;

    public bool PublishChatMsg(LanWaiterFrames.ChatMsg chat) =>
        Current().Item2?.PublishChatMsg(chat) ?? false;

    public bool PublishReservationSnap(LanWaiterFrames.ReservationSnap snap) =>
        Current().Item2?.PublishReservationSnap(snap) ?? false;

    public bool PublishTicketDelta(LanWaiterFrames.TicketDelta delta) =>
        Current().Item2?.PublishTicketDelta(delta) ?? false;

    /// <summary>Fires when a verified sealed PII share lands on this node.</summary>
    public event Action<LanWaiterFrames.PiiShare>? PiiShareReceived;

    /// <summary>Cast a sealed PII share (see <see cref="PiiShareReceived"/>). Returns whether
    /// a carrier took it; false when the runtime is stopped/unbound.</summary>
    public bool PublishPiiShare(string kind, string entityId, JsonObject data, string? operationId = null, string? toNode = null) =>
        Current().Item2?.PublishPiiShare(kind, entityId, data, operationId, toNode) ?? false;

    public LanWaiterFrames.HallPatch? WaiterHall() => Current().Item2?.WaiterHall();

    /// <summary>Действующий stoplist по данным LAN; пусто без ноды.</summary>
    public IReadOnlyDictionary<string, bool> WaiterEffectiveStoplist() =>
        Current().Item2?.WaiterEffectiveStoplist() ?? new Dictionary<string, bool>();

    /// <summary>Winning reservations map; null when unbound.</summary>
    public LanWaiterFrames.ReservationSnap? WaiterReservations() => Current().Item2?.WaiterReservations();

    /// <summary>Winning order-accept claims per order; empty when unbound.</summary>
    public IReadOnlyDictionary<string, LanWaiterFrames.OrderAcceptClaim> WaiterActiveClaims() =>
        Current().Item2?.WaiterActiveClaims() ?? new Dictionary<string, LanWaiterFrames.OrderAcceptClaim>();

    /// <summary>Полный winning-claim одного заказа.</summary>
    public LanWaiterFrames.OrderAcceptClaim? WaiterClaimFor(string orderId) =>
        Current().Item2?.WaiterClaimFor(orderId);

    public void ClearOrderAcceptClaim(string orderId) =>
        Current().Item2?.ClearOrderAcceptClaim(orderId);

    /// <summary>Synchronous waiter-presence snapshot; empty when unbound.</summary>
    public IReadOnlyList<LanWaiterFrames.WaiterPresence> WaiterActivePresences() =>
        Current().Item2?.WaiterActivePresences() ?? [];

    /// <summary>Лента чата смены для канала; пусто без ноды.</summary>
    public IReadOnlyList<LanWaiterFrames.ChatMsg> WaiterChatMessages(string channelId) =>
        Current().Item2?.WaiterChatMessages(channelId) ?? [];

    /// <summary>The scope-keyed LAN PII store; null when no node is bound.</summary>
    public LanPiiStore? PiiStore
    {
        get { lock (_state) return _piiStore; }
    }

    /// <summary>Current-scope fast-channel patches over <paramref name="own"/>; the pending own
    /// patches only when unbound.</summary>
    public IReadOnlyDictionary<string, OrderOverlay.Patch> FastChannelPatches(
        IReadOnlyList<CommandRecord> own,
        IReadOnlyDictionary<string, LanFastChannel.OrderCanonInput>? canonByOrder = null,
        IReadOnlySet<string>? included = null)
    {
        var node = Current().Item2;
        // Unbound: only the device's own pending patches, with no LAN entries folded in.
        if (node is null) return OrderOverlay.Pending(own);
        bool online;
        lock (_state) online = _cloudOnline;
        return LanOverlay.FastChannelPatches(
            own, node.Entries(), _installationId, cloudOnline: online, nowMs: _clock(),
            canonByOrder: canonByOrder, arrivedAtByOp: node.ArrivedAtSnapshot(), included: included);
    }

    /// <summary>Current-scope verified LAN entries (includes self).</summary>
    public IReadOnlyList<LanEntry> Entries() => Current().Item2?.Entries() ?? [];

    /// <summary>Live <c>held:*</c> keys for UI paint only.</summary>
    public IReadOnlySet<string> BridgeHeld() =>
        Current().Item2?.BridgeHeld() ?? new HashSet<string>();

    /// <summary>Network overlay patches over <paramref name="own"/> from
    /// <see cref="OverlayEntries"/>; <paramref name="included"/> limits the folded entities.
    /// Empty when unbound.</summary>
    public IReadOnlyDictionary<string, OrderOverlay.Patch> Patches(
        IReadOnlyList<CommandRecord> own, IReadOnlySet<string>? included = null) =>
        LanOverlay.Patches(own, OverlayEntries(), _installationId, included);

    /// <summary>The verified, freshness-window slice of this runtime's LAN entries. Empty when unbound.</summary>
    public IReadOnlyList<LanEntry> OverlayEntries() =>
        Current().Item2?.OverlayEntries(_installationId, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 259_200_000L,
            10_000) ?? [];

    /// <summary>Текущее окно lan-фида для kind <paramref name="kind"/>. Пусто, когда не привязано.</summary>
    public LanFeedSnapshot? Feed(string kind = OrdersOpenKind) => Current().Item2?.Feed(kind);

    /// <summary>Live open-order docs. Empty when unbound.</summary>
    public IReadOnlyDictionary<string, LanOrderDoc> OrderDocs() =>
        Current().Item2?.OrderDocs() ??
        new Dictionary<string, LanOrderDoc>(StringComparer.Ordinal);

    /// <summary>Последний отчёт поиска моста; null до первого прохода.</summary>
    public BridgeSearchOutcome? LastBridgeSearch { get { lock (_state) return _finder?.LastOutcome; } }

    /// <summary>The local LAN installation identity this runtime signs as.</summary>
    public string SelfOrigin => _installationId;

    /// <summary>Scope key of the bound runtime; null before binding / after a wiping stop.</summary>
    public string? ScopeKey { get { lock (_state) return _scopeKey; } }

    /// <summary>True when the bound node runs on a station-only scope.</summary>
    public bool StationOnly
    {
        // True only with a live node whose scope uses the synthetic "station:" prefix.
        get { lock (_state) return (_scopeKey?.StartsWith("station:", StringComparison.Ordinal) ?? false) && _node is not null; }
    }

    public async Task BindAsync(string? locationId)
    {
        // All bind and stop paths serialize on this gate; none may call another gated method while
        // holding it.
        await _gate.WaitAsync().ConfigureAwait(false);
        try { await BindLockedAsync(locationId).ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Re-evaluates auth source + scope against the latest session and grant state on every call:
    ///   * same scope, same UTC day, node running → refresh the grant if needed and finish;
    ///   * otherwise → stop (wiping only on a scope change) and bind a fresh node.
    /// </summary>
    private async Task BindLockedAsync(string? locationId)
    {
        bool suspended;
        lock (_state) { _boundLocation = locationId; suspended = _suspended; }
        var id = await CacheIdentity.CurrentAsync(_sessions).ConfigureAwait(false);
        // A bound station may add the v2 authenticator even without a v1 identity.
        var station = string.IsNullOrEmpty(locationId) ? null : _station?.Invoke();
        var v2Station = station is not null
            && LanAuthV2.Unavailable(station, id?.OwnerId, locationId, _installationId) is null
            ? station : null;
        // Precedence reads as: no location, or neither a v1 identity nor a usable station. Either
        // case unbinds without wiping.
        if (string.IsNullOrEmpty(locationId) || id is null && v2Station is null)
        {
            StopMaintenance();
            await StopLockedAsync(wipe: false).ConfigureAwait(false);
            return;
        }
        var today = UtcDay(DateTimeOffset.FromUnixTimeMilliseconds(_clock()));
        // station: is a synthetic scope distinct from every account scope
        var key = id is not null ? id.Key(locationId) + StationScope(v2Station)
            : $"station:{v2Station!.Binding.Iss}:{v2Station.Binding.Brand}:{v2Station.Binding.OwnerId}:{v2Station.Binding.LocationId}{StationScope(v2Station)}";
        var (cur, running) = Current();
        string? boundDay;
        lock (_state) boundDay = _boundUtcDay;
        // Fast path only when the same scope key, a live node and the same UTC day all hold. A
        // rolled day falls through and rebinds, so the key ring is rebuilt for the new day.
        if (key == cur && running is not null && boundDay == today)
        {
            if (id is not null && _grants.NeedsRefresh())
            {
                try { await _grants.FetchAsync(_surface, locationId).ConfigureAwait(false); }
                catch (Exception) { }
                // a refresh whose reply disables THIS device stops the node
                if (_grants.IsPointNetworkDisabled(id.OwnerId, id.Sub))
                {
                    lock (_state) _disabledByOwner = true;
                    await StopLockedAsync(wipe: true, extraScopeKey: key).ConfigureAwait(false);
                }
            }
            return;
        }
        // Different scope, rolled UTC day or node not running: drop any existing node (wiping
        // only when the previous scope differs) before the fresh pass below starts one.
        await StopLockedAsync(wipe: cur is not null && cur != key).ConfigureAwait(false);
        // While suspended, only the scope is recorded; ResumeAsync clears it and rebinds.
        if (suspended) { SetScope(key); return; }
        var auths = new List<ILanAuth>();
        if (v2Station is not null) auths.Add(new LanAuthV2(v2Station));
        var disabled = false;
        long? grantExpSec = null;
        bool hasPiiRight = false;
        if (id is not null)
        {
            if (_grants.NeedsRefresh() || _grants.LanKeys(id.OwnerId, id.Sub, locationId) is null)
            {
                // swap in the latest grant before snapshotting tokens/keys below; a failure
                // leaves whatever's cached
                try { await _grants.FetchAsync(_surface, locationId).ConfigureAwait(false); }
                catch (Exception) { }
            }
            disabled = _grants.IsPointNetworkDisabled(id.OwnerId, id.Sub);
            // Grant-статусные поля кэшируются здесь — Status() остаётся синхронным.
            grantExpSec = _grants.CurrentExpSeconds(id.OwnerId, id.Sub);
            hasPiiRight = _grants.HasPiiRight(id.OwnerId, id.Sub, "orders")
                       || _grants.HasPiiRight(id.OwnerId, id.Sub, "reservations");
            // A point-disabled device gets no key ring, so no v1 authenticator is added.
            var keys = disabled ? null : _grants.LanKeys(id.OwnerId, id.Sub, locationId);
            var token = _grants.TokenFor(id.OwnerId, id.Sub);
            var ring = keys is null ? null : LanKeyRing.Of(
                locationId, keys.Keys.Select(k => new LanKey(k.Id, k.Day, k.Bytes)), today);
            if (ring is not null && token is not null)
            {
                // issuer: grant-carried, else the client's current issuer, else the cloud-family default
                string issuer = keys!.Iss is { Length: > 0 } gi ? gi
                    : _grants.CurrentIssuer() ?? (id.Cloud == "yc" ? "garvora:yc" : "garvora:aws");
                var ownerId = id.OwnerId; var sub = id.Sub;
                // The token and key lambdas read the grant client at each use, so a later
                // FetchAsync is picked up without a rebind. ownerId and sub are copied to locals
                // for the closure.
                auths.Add(new LanAuthV1(ring, new GrantLanIdentity(
                    ownerId, locationId, issuer,
                    () => _grants.TokenFor(ownerId, sub), () => _grants.Keys(),
                    nowSeconds: () => _clock() / 1000)));
            }
        }
        // These cached grant fields let Status() answer synchronously without touching the grant
        // client.
        lock (_state) { _disabledByOwner = disabled; _cachedGrantExpSec = grantExpSec; _cachedHasPiiRight = hasPiiRight; }
        if (disabled)
        {
            // extraScopeKey makes sure the newly computed scope is wiped even when no node was
            // bound under it.
            await StopLockedAsync(wipe: true, extraScopeKey: key).ConfigureAwait(false);
            SetScope(key);
            // keep the status loop alive so a re-enable can be observed
            if (_statusReporter is not null)
                StartMaintenance();
            return;
        }
        var journal = _journal;
        // No authenticator or journal means no node; the scope is still recorded, and Status falls
        // back to the node-less snapshot.
        if (auths.Count == 0 || journal is null) { SetScope(key); return; }
        LanTransportPair? net;
        try { net = _makeNetwork(); }
        catch (Exception)
        {
            net = null;
        }
        if (net is null) { SetScope(key); return; }
        var file = ReplicaFile(key);
        // Without a replica directory the log lives only in memory and is lost on stop.
        ILanLogStore store = file is null ? new MemoryLanLogStore() : new FileLanLogStore(file);
        var secretKey = PiiSecretKey(key);
        var piiStore = new LanPiiStore(_piiSecrets, secretKey);
        var registry = id is not null ? _registry : null;
        var finder = net.Probe is { } probe
            ? new LanBridgeFinder(_installationId, _surface, auths, net.Discovery, probe,
                cacheFile: BridgeCacheFile(key),
                registry: registry is null ? null : me => registry.AddressesAsync(locationId!, me),
                interfaces: net.Interfaces)
            : null;
        ILanDiscovery discovery = finder is null ? net.Discovery
            : new ProbingLanDiscovery(net.Discovery, finder);
        var node = new LanNode(_installationId, _surface, auths, net.Network, discovery,
            new LanLog(store), _clock,
            _timing, _charging, id is null, null, null, null, _feedKinds, piiStore);
        var bridge = new LanJournalBridge(journal, node, _installationId, locationId, _wake);
        var relay = _transport is not null ? new LanRelay(
            node, _transport, _installationId) : null;
        var cts = new CancellationTokenSource();
        // Change fan-out: on a role transition sweep the journal bridge, then settle and notify.
        var changeFan = Task.Run(async () =>
        {
            LanRole? last = null;
            await foreach (var _ in node.Updates(cts.Token).ConfigureAwait(false))
            {
                if (cts.Token.IsCancellationRequested) return;
                var role = node.Status().Role;
                if (role != last)
                {
                    last = role;
                    await bridge.SyncAsync().ConfigureAwait(false);
                }
                await bridge.SettleFromPointAsync(null).ConfigureAwait(false);
                _changes.Fire();
            }
        }, CancellationToken.None);
        var pipe = new[]
        {
            changeFan,
            Task.Run(async () =>
            {
                // Fan-in: every journal status change pushes through the bridge.
                try
                {
                    await foreach (var _ in journal.StatusUpdates(cts.Token).ConfigureAwait(false))
                    {
                        if (cts.Token.IsCancellationRequested) return;
                        await bridge.SyncAsync().ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException) { }
            }, CancellationToken.None),
        };
        // All handles are published together under the lock, so StopLockedAsync either sees the
        // full set or none of it.
        lock (_state)
        {
            _scopeKey = key; _boundUtcDay = today;
            _node = node; _piiStore = piiStore; _pair = net;
            _bridge = bridge; _relay = relay; _finder = finder; _pipeCts = cts;
            _pipe = Task.WhenAll(pipe);
        }
        // Forwarders are attached before StartAsync so frames arriving during start reach
        // subscribers. Each one reads the runtime event at fire time, so late subscribers still
        // receive frames.
        node.KdsDraftReceived += d => KdsDraftReceived?.Invoke(d);
        node.OrderAcceptClaimReceived += c => OrderAcceptClaimReceived?.Invoke(c);
        node.HallPatchReceived += h => HallPatchReceived?.Invoke(h);
        node.StoplistPatchReceived += s => StoplistPatchReceived?.Invoke(s);
        node.WaiterPresenceReceived += p => WaiterPresenceReceived?.Invoke(p);
        node.ChatMsgReceived += m => ChatMsgReceived?.Invoke(m);
        node.ReservationSnapReceived += r => ReservationSnapReceived?.Invoke(r);
        node.TicketDeltaReceived += t => TicketDeltaReceived?.Invoke(t);
        node.PiiShareReceived += p => PiiShareReceived?.Invoke(p);
        // mDNS discovery events must reach the change stream.
        if (net.Discovery is MdnsLanDiscovery md) md.StateChanged += _changes.Fire;
        // Order: node start, then bridge finder, then the initial journal sync, then the change
        // notice. The network trigger and the maintenance loop come last.
        await node.StartAsync().ConfigureAwait(false);
        finder?.Start();
        await bridge.SyncAsync().ConfigureAwait(false);
        _changes.Fire();
        WatchNetwork();
        StartMaintenance();
    }

    private void WatchNetwork()
    {
        NetworkTrigger trigger;
        lock (_state)
        {
            // One trigger per runtime lifetime: stops do not reset it, and only Dispose clears it.
            if (_netTrigger is not null) return;
            _netTrigger = trigger = new NetworkTrigger(_networkSignals);
        }
        trigger.Start(() => OnNetworkAvailable(30_000));
    }

    /// <summary>Station SUSPEND: stops the node without wiping and keeps the scope.</summary>
    public async Task SuspendAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            lock (_state) _suspended = true;
            await StopLockedAsync(wipe: false, keepScope: true).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    /// <summary>Clears the station SUSPEND flag and re-binds if it was set.</summary>
    public async Task ResumeAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            bool wasSuspended; string? loc;
            lock (_state)
            {
                wasSuspended = _suspended; _suspended = false;
                // Clearing the scope makes the rebind below treat the pass as fresh, so no wipe of
                // the previous scope can occur.
                if (wasSuspended) _scopeKey = null;
                loc = _boundLocation;
            }
            if (wasSuspended)
                await BindLockedAsync(loc).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Wake after the host journal settles. Idempotent per journal pass.
    /// </summary>
    public async Task OnJournalChangedAsync()
    {
        LanJournalBridge? b;
        lock (_state) b = _bridge;
        if (b is not null)
            await b.SyncAsync().ConfigureAwait(false);
    }

    public void OnNetworkAvailable(long graceMs = 30_000)
    {
        var anchor = Environment.TickCount64;
        lock (_state)
        {
            // Throttles relay scheduling to one pass per 60_000 ms of monotonic tick time. It uses
            // the default period, not the configured one. For example, calls at tick 10_000 and
            // tick 50_000 differ by 40_000, so the second call is dropped. The grace delay runs
            // after this check and does not widen the window.
            if (anchor - _relayScheduledAt < MaintenanceEveryMsDefault) return;
            _relayScheduledAt = anchor;
        }
        var me = _installationId;
        _ = Task.Run(async () =>
        {
            await LanAsync.Sleep(graceMs).ConfigureAwait(false);
            LanNode? node; LanRelay? relay;
            lock (_state) { node = _node; relay = _relay; }
            if (node is null || relay is null) return;
            var status = node.Status();
            // Only the leader relays. The known set passed on is the current peers plus this
            // installation.
            if (status.Role != LanRole.Leader) return; // follower: leader's mirror covers us
            try { await relay.RelayOrphansAsync(status.Peers.Append(me).ToHashSet(StringComparer.Ordinal)).ConfigureAwait(false); }
            catch (Exception) { }
        });
    }

    public async Task RefreshIfNeededAsync(CancellationToken ct = default)
    {
        string? loc; LanPiiStore? pii;
        bool online, disabled;
        lock (_state) { loc = _boundLocation; pii = _piiStore; online = _cloudOnline; disabled = _disabledByOwner; }
        // Runs even when unbound or disabled: a null store skips it, otherwise pruning uses the
        // latest cloud reachability.
        pii?.Prune(_clock(), online);
        if (!string.IsNullOrEmpty(loc))
            // owner-disabled devices only re-bind when no status reporter can observe a re-enable
            if (!disabled || _statusReporter is null)
            {
                ct.ThrowIfCancellationRequested();
                await BindAsync(loc).ConfigureAwait(false);
            }
        if (_statusReporter is not null) await ReportStatusAsync(false, ct).ConfigureAwait(false);
    }

    // ---- maintenance loop ----
    private void StartMaintenance()
    {
        CancellationTokenSource cts;
        lock (_state)
        {
            // already running: skip; single-writer, no overlap
            if (_maintCts is not null) return;
            // The CTS is created and registered under the lock, so concurrent starts produce at
            // most one loop; _maintStarts counts real starts only.
            _maintCts = cts = new CancellationTokenSource();
            _maintStarts++;
        }
        var ct = cts.Token;
        var task = Task.Run(() => MaintenanceLoopAsync(ct), CancellationToken.None);
        // set only if that CTS is still current: StopMaintenance nulls _maintCts before canceling
        lock (_state) { if (_maintCts == cts) _maintLoop = task; }
    }

    /// <summary>Is the maintenance loop running?</summary>
    internal bool MaintenanceRunning
    { get { lock (_state) return _maintLoop is { IsCompleted: false }; } }

    /// <summary>Number of maintenance starts since construction.</summary>
    internal int MaintenanceStarts { get { lock (_state) return _maintStarts; } }

    private async Task MaintenanceLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // The first refresh comes one full period after start, not at once. A cancelled delay
            // ends the loop.
            try { await Task.Delay(TimeSpan.FromMilliseconds(_maintenanceEveryMs), ct).ConfigureAwait(false); }
            catch (Exception) { break; }
            if (ct.IsCancellationRequested) return;
            try { await RefreshIfNeededAsync(ct).ConfigureAwait(false); }
            catch (Exception) { }
        }
    }

    private void StopMaintenance()
    {
        CancellationTokenSource? cts;
        // Fields are cleared before Cancel, which lets StartMaintenance detect that its CTS was
        // replaced.
        lock (_state) { cts = _maintCts; _maintCts = null; _maintLoop = null; }
        cts?.Cancel();
    }

    /// <summary>
    /// Event-driven path for the owner's network point-disable: the grant client delivers
    /// pointNetworkDisabled and the LAN stops + wipes right away.
    /// </summary>
    private void OnPointNetworkDisabled()
    {
        // The flag is set synchronously, so a StopNodeOnlyAsync that runs later still sees it. A
        // re-enable that clears the flag first makes that stop a no-op.
        lock (_state) _disabledByOwner = true;
        _ = Task.Run(async () =>
        {
            try { await StopNodeOnlyAsync(wipe: true, onlyIfDisabled: true).ConfigureAwait(false); }
            catch (Exception) { }
        });
    }

    /// <summary>
    /// Stops the node under the gate, keeping maintenance running.
    /// </summary>
    private async Task StopNodeOnlyAsync(bool wipe, bool onlyIfDisabled = false)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // race-guard: a concurrent re-enable may have cleared _disabledByOwner meanwhile
            string? loc, scopeKeyAtStop;
            lock (_state)
            {
                // Skips the stop if a re-enable cleared the disabled flag while this call waited
                // on the gate.
                if (onlyIfDisabled && !_disabledByOwner) return;
                loc = _boundLocation;
                scopeKeyAtStop = _scopeKey;
            }
            // without a live scope key, compute it so the persisted scope still wipes
            string? extraScopeKey = wipe && scopeKeyAtStop is null
                ? await TryComputeScopeKeyAsync(loc).ConfigureAwait(false)
                : null;
            await StopLockedAsync(wipe: wipe, extraScopeKey: extraScopeKey).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    /// <summary>Full teardown. Host calls on sign-out/LAN-disable.</summary>
    public Task StopAsync(bool wipe = false) => StopCoreAsync(wipe);

    private async Task StopCoreAsync(bool wipe, string? extraScopeKey = null)
    {
        // Maintenance is cancelled before taking the gate, because a bind may hold the gate for a
        // while. This also lets RevokedAsync run from inside the maintenance loop.
        StopMaintenance();
        await _gate.WaitAsync().ConfigureAwait(false);
        try { await StopLockedAsync(wipe: wipe, extraScopeKey: extraScopeKey).ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    /// <summary>Host calls this on server-confirmed revoke: clears in-memory grants, then stops and
    /// wipes. The next sign-in re-binds once a fresh grant lands.</summary>
    public async Task RevokedAsync()
    {
        string? loc, scopeKeyAtStop;
        // a server-confirmed revoke supersedes any point-owner flag
        lock (_state) { _disabledByOwner = false; loc = _boundLocation; scopeKeyAtStop = _scopeKey; _boundLocation = null; }
        string? extraScopeKey = scopeKeyAtStop is null
            ? await TryComputeScopeKeyAsync(loc).ConfigureAwait(false)
            : null;
        _grants.Clear();
        await StopCoreAsync(wipe: true, extraScopeKey: extraScopeKey).ConfigureAwait(false);
    }

    private async Task<string?> TryComputeScopeKeyAsync(string? locationId)
    {
        if (string.IsNullOrEmpty(locationId)) return null;
        var id = await CacheIdentity.CurrentAsync(_sessions).ConfigureAwait(false);
        // station scope id mirrors BindAsync's synthetic key so a station-only stop still wipes
        var st = _station?.Invoke();
        var v2 = st is not null
            && LanAuthV2.Unavailable(st, id?.OwnerId, locationId, _installationId) is null
            ? st : null;
        if (id is null && v2 is null) return null;
        // Must stay identical to the key built in BindLockedAsync; the result feeds
        // WipePersistedScope.
        return id is not null ? id.Key(locationId) + StationScope(v2)
            : $"station:{v2!.Binding.Iss}:{v2.Binding.Brand}:{v2.Binding.OwnerId}:{v2.Binding.LocationId}{StationScope(v2)}";
    }

    private async Task StopLockedAsync(bool wipe, bool keepScope = false, string? extraScopeKey = null)
    {
        LanNode? n; LanPiiStore? pii; LanTransportPair? pair; LanBridgeFinder? finder; CancellationTokenSource? cts; Task? pipe; string? key;
        lock (_state)
        {
            // Everything is detached under the lock and torn down outside it. _boundUtcDay is
            // cleared so the next bind cannot take the fast path.
            n = _node; pii = _piiStore; pair = _pair; finder = _finder; _finder = null; cts = _pipeCts; pipe = _pipe; key = _scopeKey;
            _node = null; _piiStore = null; _pair = null; _bridge = null; _relay = null; _pipeCts = null; _pipe = null;
            // The cached scope day rides with the node: a stop forces the next bind to rebind.
            _boundUtcDay = null;
            _noPeersSinceMs = null;
            // keepScope (suspend) and non-wiping stops leave the scope key in place for the next
            // bind.
            if (!keepScope && wipe) _scopeKey = null;
        }
        // The pipe is cancelled and awaited before the node stops, so the fan-in and fan-out loops
        // no longer call into a stopped node.
        if (cts is not null)
            await cts.CancelAsync().ConfigureAwait(false);
        if (pipe is not null)
        {
            try { await pipe.ConfigureAwait(false); }
            catch (Exception) { }
        }
        cts?.Dispose();
        if (n is not null)
        {
            // Wipe runs before Stop and CloseStore, while the node still owns its stores.
            if (wipe) n.Wipe();
            n.Stop(); n.CloseStore();
        }
        else if (wipe) pii?.Wipe(); // don't leave residue even without a bound node
        finder?.Stop();
        // Detaches the mDNS handler so a closed discovery cannot fire into the change stream.
        if (pair?.Discovery is MdnsLanDiscovery md) md.StateChanged -= _changes.Fire;
        pair?.Discovery.Close();
        // store keys are scope-keyed: the persisted scope can differ from the computed one, so BOTH are wiped
        if (wipe)
        {
            WipePersistedScope(key);
            // The live scope and the computed scope can differ; each distinct one is wiped once.
            if (!string.IsNullOrEmpty(extraScopeKey) && !string.Equals(extraScopeKey, key, StringComparison.Ordinal))
                WipePersistedScope(extraScopeKey);
        }
        _changes.Fire();
    }

    /// <summary>Delete one scope's PII key, replica file and bridge cache.</summary>
    private void WipePersistedScope(string? scopeKey)
    {
        if (string.IsNullOrEmpty(scopeKey)) return;
        WipePiiSecret(_piiSecrets, scopeKey);
        var rf = ReplicaFile(scopeKey);
        if (rf is not null)
        {
            FileLanLogStore.DeleteFiles(rf);
            // BridgeCacheFile is non-null whenever ReplicaFile is, since both depend only on
            // _replicaDir.
            LanBridgeFinder.DeleteCache(BridgeCacheFile(scopeKey)!);
        }
    }

    public void Dispose()
    {
        _grants.PointNetworkDisabledReceived -= OnPointNetworkDisabled;
        NetworkTrigger? trigger;
        lock (_state) { trigger = _netTrigger; _netTrigger = null; }
        trigger?.Dispose();
        StopMaintenance();
        // Blocks until teardown finishes; this stop does not wipe.
        StopAsync().GetAwaiter().GetResult();
    }

    private void LogLan(CoreLogLevel level, string message)
    {
        if (_log is not null)
        {
            _log.Write(level, "lan", message, null);
            return;
        }
        ResolveFallbackLog()?.Write(level, "lan", message, null);
    }

    /// <summary>Rolling "logs" file next to the replica dir when no log was injected.</summary>
    private ICoreLog? ResolveFallbackLog()
    {
        if (string.IsNullOrEmpty(_replicaDir)) return null;
        // Trailing separators are trimmed first so GetDirectoryName returns the parent. For
        // example, "/data/lan/" gives "/data", and the log goes to "/data/logs".
        var parent = Path.GetDirectoryName(_replicaDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        if (string.IsNullOrEmpty(parent) || !Directory.Exists(parent)) return null;
        var logsDir = Path.GetFullPath(Path.Combine(parent, "logs"));
        try
        {
            // One logger per full logs path, shared by every runtime in the process; the
            // dictionary's comparer ignores case on Windows.
            return FallbackLogs.GetOrAdd(logsDir, dir => new RollingFileLog(dir, "lan", 2_097_152L, 3, null));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Scope and node are read under one lock so callers never pair a scope with another scope's
    /// node.
    /// </summary>
    private (string?, LanNode?) Current()
    {
        lock (_state) return (_scopeKey, _node);
    }

    private void SetScope(string key)
    {
        lock (_state) _scopeKey = key;
    }

    /// <summary>
    /// The file name is the 24-hex digest prefix plus ".json", the form
    /// TryPiiSecretKeyFromReplicaPath parses back.
    /// </summary>
    internal string? ReplicaFile(string key) =>
        _replicaDir is null ? null
            : Path.Combine(_replicaDir, LanCrypto.Hex(LanCrypto.Sha256(LanCrypto.Utf8(key)).AsSpan(0, 12)) + ".json");

    internal string? BridgeCacheFile(string key) =>
        _replicaDir is null ? null
            : Path.Combine(_replicaDir, LanCrypto.Hex(LanCrypto.Sha256(LanCrypto.Utf8(key)).AsSpan(0, 12)) + ".bridges.json");

    private static string StationScope(ILanStation? st)
    {
        var binding = st?.Binding;
        if (binding is null) return "";
        // Adds the station installation, device epoch and key thumbprint, so a new station epoch
        // or key yields a new scope.
        return $"|v2:{binding.InstallationId}:{binding.DeviceEpoch}:{st!.DeviceJkt}";
    }

    internal static string UtcDay(DateTimeOffset? at = null) =>
        (at ?? DateTimeOffset.UtcNow).UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
