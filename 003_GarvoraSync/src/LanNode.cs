/*
 * Runs one node of a LAN replication mesh. Nodes advertise through discovery, rank one another,
 * and elect one leader that owns the operation log; the others follow it over authenticated links.
 * Tick drives election, pruning and side-feed linking. FollowLeaderAsync and ServeAsync run the
 * two ends of a session: the follower sends sync, the leader pages its log back through
 * ServeSyncAsync, and both sides then exchange delta and push frames. Waiter mesh frames, PII
 * shares, KDS drafts, feed frames and document frames travel over the same links. Node state
 * changes under _lock, and most network waits, closes and change notifications happen after it is
 * released.
 */
using System.Text.Json.Nodes;

namespace Garvora.Sync;

public sealed class LanNode
{
    // ── Лимиты выходящих очередей ──────────────────────────────────────────
    // Дефолты: потолок 8 МиБ / 4096 кадров на пира.

    internal const long OutboxBytes = 8 * 1024 * 1024;
    /// <summary>
    /// The defaults for Timing.OutboxBytes and Timing.OutboxFrames. The constructor clamps the
    /// effective values to at least 64 KiB and 16 frames.
    /// </summary>
    internal const int OutboxFrames = 4096;
    // Выше этой планки pull-синхронизация ставит свою выдачу на паузу
    internal const long SyncBacklogBytes = 2 * 1024 * 1024;

    // ── Тайминги ───────────────────────────────────────────────────────────
    // По умолчанию — из спеки. Тесты передают свои.

    public sealed record Timing
    {
        /// <summary>
        /// Every duration here is in milliseconds on the injected clock. TickMs is the pause
        /// between two Tick passes of the background loop started by StartAsync.
        /// </summary>
        public long TickMs { get; init; } = 500;
        /// <summary>
        /// SettleMs is how long a searching node waits after start before it compares its rank with
        /// non-leader adverts and may elect itself.
        /// </summary>
        public long SettleMs { get; init; } = 2500;
        /// <summary>
        /// LeaderWaitMs is how long a higher-ranked candidate gets to start leading. After that,
        /// Tick puts it under suspicion for SuspectMs.
        /// </summary>
        public long LeaderWaitMs { get; init; } = 4000;
        /// <summary>
        /// SuspectMs is used for several things: how long failed link targets are skipped, how long
        /// a redirect hint lives, and the side-feed retry delay after a failed attempt.
        /// </summary>
        public long SuspectMs { get; init; } = 10000;
        /// <summary>
        /// RetryMs is the short back-off after a leader session ends or redirects away, and the
        /// side-feed retry delay after a session that was established.
        /// </summary>
        public long RetryMs { get; init; } = 1000;
        /// <summary>
        /// PingMs is handed to LanPeer.StartWriter for each upstream, follower and side peer.
        /// </summary>
        public long PingMs { get; init; } = 3000;
        /// <summary>
        /// DeadMs bounds each receive in the session loops. OfferPagesAsync also uses it as the
        /// wait for a peer's queue to drain.
        /// </summary>
        public long DeadMs { get; init; } = 10000;
        /// <summary>
        /// HandshakeMs is applied separately to the TCP connect, the auth handshake and the ident
        /// exchange, so one attempt can take up to three times this value.
        /// </summary>
        public long HandshakeMs { get; init; } = 5000;
        /// <summary>
        /// KeepSettledMs is the retention window: every PruneEveryMs, Tick prunes settled log
        /// entries older than now minus this value.
        /// </summary>
        public long KeepSettledMs { get; init; } = 86_400_000;
        public long PruneEveryMs { get; init; } = 600_000;
        // Размер пакета записей в одном кадре
        public int Batch { get; init; } = 200;
        // Потолок кадра в байтах
        public int BatchBytes { get; init; } = 1_048_576;
        // Предел «узел не читает»: дольше этого кадр не уходит — соединение закрывается
        public long WriteStallMs { get; init; } = 10_000;

        // Потолок выходящей очереди пира
        public long OutboxBytes { get; init; } = LanNode.OutboxBytes;
        public int OutboxFrames { get; init; } = LanNode.OutboxFrames;

        /// <summary>
        /// Multiplies only the timing fields by k. Batch, BatchBytes, KeepSettledMs, PruneEveryMs
        /// and the outbox limits keep their defaults. For example, k = 0.01 gives TickMs 5,
        /// SettleMs 25, DeadMs 100 and HandshakeMs 50.
        /// </summary>
        public static Timing Scaled(double k)
        {
            // The truncated product is floored at 1 so that no interval becomes zero. For example,
            // 500 * 0.0001 = 0.05 truncates to 0 and becomes 1.
            long S(long v) => Math.Max(1, (long)(v * k));
            Timing d = new();
            return d with
            {
                TickMs = S(d.TickMs),
                SettleMs = S(d.SettleMs),
                LeaderWaitMs = S(d.LeaderWaitMs),
                SuspectMs = S(d.SuspectMs),
                RetryMs = S(d.RetryMs),
                PingMs = S(d.PingMs),
                DeadMs = S(d.DeadMs),
                HandshakeMs = S(d.HandshakeMs),
                WriteStallMs = S(d.WriteStallMs)
            };
        }
    }

    /// <summary>
    /// One page produced by a read callback of OfferPagesAsync. Sent runs only after the whole page
    /// was accepted by the peer's queue, so cursors move forward only for pages that were actually
    /// queued.
    /// </summary>
    private readonly record struct PageStep(List<LanOutFrame> Frames, bool Last, Action? Sent);

    private readonly string _surface;
    private readonly IReadOnlyList<ILanAuth> _auths;
    private readonly string _locationId;
    private readonly string _advertTag;
    /// <summary>
    /// The second advertised tag, if any. It lets peers holding either key version find this node
    /// in one advert.
    /// </summary>
    private readonly string? _advertTag2;
    private readonly ILanNetwork _network;
    private readonly ILanDiscovery _discovery;
    private readonly LanLog _log;
    private readonly Func<long> _clock;
    private readonly Timing _timing;
    private readonly Func<bool> _charging;
    private readonly bool _passive;
    private readonly ILanRandom _rnd;
    private readonly Func<string> _logIdFactory;
    private readonly IReadOnlyList<string> _caps;
    private readonly IReadOnlyList<string> _feedKinds;
    /// <summary>
    /// Cache of waiter mesh state: claims, hall, stoplist, presences, chat, reservations and
    /// tickets. It is scoped to this location and read under _lock.
    /// </summary>
    private readonly LanWaiterState _waiter;
    // Короткоживущие PII-значения
    private readonly LanPiiStore _pii;
    /// <summary>
    /// Per-peer outbox limits computed once in the constructor and shared by every LanPeer this
    /// node creates.
    /// </summary>
    private readonly LanOutboxLimits _outLimits;

    /// <summary>
    /// Starts as Stopped. StartAsync moves it to Searching, and from there it moves between
    /// Searching, Leader and Follower.
    /// </summary>
    private LanRole _role;
    /// <summary>
    /// Equals NodeId while leading, the upstream's id while following, and null while searching or
    /// stopped.
    /// </summary>
    private string? _leaderId;
    private LanEndpoint? _endpoint;
    private long _startedAt;
    /// <summary>
    /// Set once per start to the start time. Together with the tier and NodeId it forms this node's
    /// rank key in MyKey, in adverts and in ident frames.
    /// </summary>
    private long _sinceMs;
    /// <summary>
    /// Set in Tick before a follow attempt is launched and cleared when the link is taken or the
    /// attempt ends. While it is true, Tick makes no election decisions and opens no side link.
    /// </summary>
    private bool _connecting;
    private long _lastPrune;
    private long _waiterSeq;
    /// <summary>
    /// The last time a delta, push or waiter frame was processed. Status reports it alongside
    /// _lastPingAtMs, which is set only when a ping arrives.
    /// </summary>
    private long _lastExchangeAtMs;
    private long _lastPingAtMs;
    /// <summary>
    /// The higher-ranked candidate this node is waiting on and the time the wait began. Tick uses
    /// it to suspect a candidate that never starts leading.
    /// </summary>
    private (string node, long at)? _waitingFor;
    /// <summary>
    /// The node named in a redirect or a yield, with the time it was recorded. While it is younger
    /// than SuspectMs, a searching node treats that advert like a leader advert.
    /// </summary>
    private (string node, long at)? _redirectHint;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// True while the feed is mirrored through a bridge leader. In that case no side link is kept,
    /// and _feedUpstreamNode names the source.
    /// </summary>
    private bool _feedViaUpstream;
    private string? _feedUpstreamNode;
    /// <summary>
    /// A dedicated feed link to a bridge that is not this node's leader. _sideConnecting guards
    /// against parallel attempts, and _sideRetryAt holds off the next attempt.
    /// </summary>
    private LanPeer? _side;
    private bool _sideConnecting;
    private long _sideRetryAt;
    private LanPeer? _upstream;
    /// <summary>
    /// The follower's replication cursor: the leader's log id and the highest lseq seen. It is sent
    /// in the sync frame so the leader can resume from it instead of resending the whole log.
    /// </summary>
    private string? _followLogId;
    private long _followLseq;

    /// <summary>
    /// The last gossip fingerprint seen per key. SpreadGossip compares against it to send snapshots
    /// only on change.
    /// </summary>
    private readonly Dictionary<ILanAuth, string> _gossipFp = new();
    private readonly LanFeedAssembler _feed = new();
    private readonly LanOrderDocStore _docs = new();
    private readonly LanChanges _changes = new();
    /// <summary>
    /// The single lock guarding all node collections and role fields. Read callbacks of
    /// OfferPagesAsync also run while it is held.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// When each foreign operation first reached this node. TryAdd keeps the earliest time even if
    /// the entry arrives again.
    /// </summary>
    private readonly Dictionary<string, long> _arrivedAtMs = new(StringComparer.Ordinal);
    /// <summary>
    /// Node id mapped to the clock time until which it is ignored for leader choice and side links.
    /// Tick removes expired items.
    /// </summary>
    private readonly Dictionary<string, long> _suspects = new(StringComparer.Ordinal);
    /// <summary>
    /// Own operations not yet echoed back by the leader at an equal or higher state rank. After a
    /// non-full sync they are pushed again by PushUnackedAsync.
    /// </summary>
    private readonly HashSet<string> _unacked = new(StringComparer.Ordinal);
    /// <summary>
    /// Operation ids that did not fit into a single frame under BatchBytes. Only their count is
    /// exposed in Status.
    /// </summary>
    private readonly HashSet<string> _oversized = new(StringComparer.Ordinal);
    /// <summary>
    /// Own operations that a bridge leader sent back byte-for-byte identical to the local copy.
    /// </summary>
    private readonly HashSet<string> _bridgeHeld = new(StringComparer.Ordinal);
    /// <summary>
    /// Connected followers keyed by node id. A reconnect replaces the old instance, and a session
    /// removes its key only if the instance still matches.
    /// </summary>
    private readonly Dictionary<string, LanPeer> _followers = new(StringComparer.Ordinal);

    /// <summary>
    /// Convenience overload that wraps the ring and identity in one version 1 auth and delegates to
    /// the list-based constructor.
    /// </summary>
    public LanNode(string nodeId, string surface, LanKeyRing ring,
        ILanNetwork network, ILanDiscovery discovery, LanLog log,
        ILanIdentity identity,
        Func<long>? clock = null, Timing? timing = null,
        Func<bool>? charging = null, bool passive = false,
        ILanRandom? rnd = null, Func<string>? logIdFactory = null,
        IReadOnlyList<string>? caps = null,
        IReadOnlyList<string>? feedKinds = null,
        LanPiiStore? piiStore = null)
        : this(nodeId, surface, new[] { (ILanAuth)new LanAuthV1(ring, identity) },
            network, discovery, log, clock, timing, charging, passive,
            rnd, logIdFactory, caps, feedKinds, piiStore)
    {
    }

    public LanNode(string nodeId, string surface, IReadOnlyList<ILanAuth> auths,
        ILanNetwork network, ILanDiscovery discovery, LanLog log,
        Func<long>? clock = null, Timing? timing = null,
        Func<bool>? charging = null, bool passive = false,
        ILanRandom? rnd = null, Func<string>? logIdFactory = null,
        IReadOnlyList<string>? caps = null,
        IReadOnlyList<string>? feedKinds = null,
        LanPiiStore? piiStore = null)
    {
        // A node needs at least one key, and every key must belong to the same location, because
        // _locationId and the waiter state use only the first key.
        if (auths.Count == 0)
            throw new ArgumentException("lan node without auth", nameof(auths));
        if (auths.Select(a => a.LocationId).Distinct(StringComparer.Ordinal).Count() != 1)
            throw new ArgumentException("lan auths of different locations", nameof(auths));
        NodeId = nodeId;
        _surface = surface;
        // Sorted by descending version, so _auths[0] is the newest key. SelfClaims and OwnerId
        // also prefer keys in that order.
        _auths = auths.OrderByDescending(p => p.Version).ToList();
        _locationId = _auths[0].LocationId;
        _waiter = new LanWaiterState(_locationId);
        _pii = piiStore ?? new LanPiiStore(null, null);
        // The primary tag is the version 1 key's tag when one exists, otherwise the newest key's
        // tag. For example, with keys of versions 2 and 1, the primary tag is the v1 tag and the
        // second tag is the v2 tag; with a single v2 key, the second tag stays null.
        _advertTag = (_auths.FirstOrDefault(a => a.Version == 1) ?? _auths[0]).Tag;
        _advertTag2 = _auths.Select(a => a.Tag).FirstOrDefault(t => t != _advertTag);
        _network = network;
        _discovery = discovery;
        _log = log;
        // Unix milliseconds by default. Tests inject their own clock, and every timer, suspicion
        // and retention comparison reads this function.
        _clock = clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        _timing = timing ?? new Timing();
        _charging = charging ?? (() => false);
        _passive = passive;
        _rnd = rnd ?? SystemLanRandom.Instance;
        // Идентификатор лога — UUIDv7: сортируется по времени создания
        _logIdFactory = logIdFactory ?? (() => Uuid7.Generate());
        _caps = caps ?? LanCaps.Default;
        // Отслеживаемые виды фида моста: пусто — подписка не поднимается
        _feedKinds = feedKinds ?? Array.Empty<string>();
        // Floors keep the limits usable for tiny test settings. For example, OutboxBytes 100_000
        // gives 100_000 and a second value of max(16384, 25000) = 25000; the default 8 MiB gives 8
        // MiB and 2 MiB.
        _outLimits = new LanOutboxLimits(
            Math.Max(64 * 1024, _timing.OutboxBytes),
            Math.Max(16, _timing.OutboxFrames),
            Math.Max(16 * 1024, _timing.OutboxBytes / 4),
            Math.Max(1, _timing.WriteStallMs));
    }

    public string NodeId { get; }

    public LanPiiStore PiiStore => _pii;

    public IReadOnlyList<string> Caps => _caps;

    /// <summary>
    /// Atomic increment, so callers may take sequence numbers without holding _lock. The first call
    /// returns 1.
    /// </summary>
    public long NextWaiterSeq() => Interlocked.Increment(ref _waiterSeq);

    /// <summary>
    /// Copies the map under the lock, so the caller can iterate while sessions keep adding arrival
    /// times.
    /// </summary>
    public IReadOnlyDictionary<string, long> ArrivedAtSnapshot()
    {
        lock (_lock)
            return new Dictionary<string, long>(_arrivedAtMs, StringComparer.Ordinal);
    }

    /// <summary>
    /// The owner of the newest key. Accepts compares entries against it together with the location.
    /// </summary>
    private string? OwnerId => _auths[0].Identity.OwnerId;

    // Обновления для подписчиков: каждая полезная перемена состояния — push, без опроса
    public IAsyncEnumerable<bool> Updates(CancellationToken ct = default) => _changes.Stream(ct);

    /// <summary>
    /// Forwards subscriptions to the shared change notifier that Updates streams from. Handlers run
    /// on whichever thread fires a change.
    /// </summary>
    public event Action? Changed
    {
        add => _changes.Changed += value;
        remove => _changes.Changed -= value;
    }

    public LanStatus Status()
    {
        lock (_lock)
        {
            // FeedNode — узел, с которого зеркалится лента: свой upstream или боковой пир
            string? feedNode = _feedViaUpstream ? _feedUpstreamNode : _side?.NodeId;
            // A follower whose leader is a bridge reports that leader as its bridge even without a
            // feed. Otherwise the feed node, if any, counts as the bridge.
            string? bridge = (_role == LanRole.Follower && (_upstream?.IsBridge ?? false))
                ? _upstream!.NodeId
                : feedNode;
            // A leader lists its followers sorted by id, a follower lists only its upstream, and a
            // searching or stopped node lists none.
            IReadOnlyList<LanPeerDetail> peerDetails = _role switch
            {
                LanRole.Leader => _followers.Values
                    .OrderBy(f => f.NodeId, StringComparer.Ordinal)
                    .Select(f => new LanPeerDetail(f.NodeId, f.Ident?.Surface ?? "", f.Tier, "follower", f.LastExchangeAtMs))
                    .ToList(),
                LanRole.Follower when _upstream is { } u =>
                    [new LanPeerDetail(u.NodeId, u.Ident?.Surface ?? "", u.Tier, "leader", u.LastExchangeAtMs)],
                _ => []
            };
            // The first grant found among the keys. Both the grant expiry and the PII right shown
            // in the status are derived from it.
            OfflineGrant.Claims? my = SelfClaims();
            return new LanStatus
            {
                Role = _role,
                NodeId = NodeId,
                LeaderId = _leaderId,
                Peers = _role switch
                {
                    LanRole.Leader => _followers.Keys.Order(StringComparer.Ordinal).ToList(),
                    LanRole.Follower when _leaderId is not null => [_leaderId],
                    _ => []
                },
                LogId = _role == LanRole.Leader ? _log.LogId : _followLogId,
                Entries = _log.Count,
                OpenEntries = _log.OpenCount,
                FeedNode = feedNode,
                StorageError = _log.StorageError,
                DiscoveryError = _discovery.Error,
                Oversized = _oversized.Count,
                Surface = _surface,
                Tier = MyTier(),
                BridgeId = bridge,
                ViaBridge = bridge is not null,
                PeerDetails = peerDetails,
                LastExchangeAtMs = _lastExchangeAtMs,
                LastPingAtMs = _lastPingAtMs,
                GrantExpSec = my is null ? null : OfflineGrant.EffectiveExp(my.Iat, my.Exp),
                // PII есть только в разделах orders/reservations гранта
                HasPiiRight = my is not null && (my.HasPii("orders") || my.HasPii("reservations")),
            };
        }
    }

    public IReadOnlyList<LanEntry> Entries()
    {
        lock (_lock)
            return _log.All();
    }

    public LanEntry? Entry(string operationId)
    {
        lock (_lock)
            return _log.Get(operationId);
    }

    // Состояние записи в логе — без копии всего лога
    public LanEntryState? StateOf(string operationId)
    {
        lock (_lock)
            return _log.StateOf(operationId);
    }

    public IReadOnlyList<string> OpenOwnIds(string origin)
    {
        lock (_lock)
            return _log.OpenOwnIds(origin);
    }

    public IReadOnlyList<string> AppliedOwnIds(string origin)
    {
        lock (_lock)
            return _log.AppliedIds(origin);
    }

    public IReadOnlyList<LanEntry> OverlayEntries(string selfOrigin, long sinceMs, int limit)
    {
        lock (_lock)
            return _log.OpenWindow(selfOrigin, sinceMs, limit);
    }

    // Чужие открытые записи страницей с курсорного места — без копии лога
    public IReadOnlyList<(long seq, LanEntry entry)> OpenOthersPage(
        string selfOrigin, long afterCreated, long afterOrd, int limit)
    {
        lock (_lock)
            return _log.OpenOthersPage(selfOrigin, afterCreated, afterOrd, limit);
    }

    // Операции, которые мост носит вместо оффлайн-origin
    public IReadOnlySet<string> BridgeHeld()
    {
        lock (_lock)
            return _bridgeHeld.ToHashSet(StringComparer.Ordinal);
    }

    public LanFeedSnapshot Feed(string kind)
    {
        lock (_lock)
            return _feed.Snapshot(kind);
    }

    // Документы, собранные мостом для доски статусов
    public IReadOnlyDictionary<string, LanOrderDoc> OrderDocs()
    {
        lock (_lock)
            return _docs.Docs;
    }

    public string? FeedError(string kind) { lock (_lock) return _feed.Error(kind); }

    /// <summary>
    /// Idempotent start: a second call while running returns at once. The role changes before
    /// listening so that a concurrent Stop can be seen afterwards.
    /// </summary>
    public async Task StartAsync()
    {
        CancellationToken ct;
        lock (_lock)
        {
            if (_role != LanRole.Stopped) return;
            _role = LanRole.Searching;
            _startedAt = _clock();
            _sinceMs = _startedAt;
            _cts = new CancellationTokenSource();
            ct = _cts.Token;
        }

        LanEndpoint endpoint;
        try
        {
            // Incoming links are handed to ServeAsync, which answers as leader or redirects.
            endpoint = await _network.ListenAsync(ServeAsync).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // If listening fails, the node goes back to Stopped and notifies, so the caller sees
            // that it did not start.
            lock (_lock) _role = LanRole.Stopped;
            _changes.Fire();
            return;
        }

        lock (_lock)
        {
            // A Stop that ran while listening wins: the endpoint is not stored and nothing is
            // advertised.
            if (_role == LanRole.Stopped)
                return;
            _endpoint = endpoint;
        }

        Advertise();
        _changes.Fire();

        // The loop checks the token captured at start, so it ends once Stop cancels that token
        // source.
        long every = _timing.TickMs;
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                // Один сбой в проходе не должен гасить цикл навсегда
                try { Tick(); } catch (Exception) { }
                // Sleeps one tick between passes. Exceptions from Tick are swallowed above, so one
                // bad pass does not end the loop.
                await LanAsync.Sleep(every, ct).ConfigureAwait(false);
            }
        });
    }

    /// <summary>
    /// Takes every link out of the shared fields under the lock and closes them after releasing it.
    /// Sessions that end later find null fields or a Stopped role and do not register again.
    /// </summary>
    public void Stop()
    {
        LanPeer? up, side;
        LanPeer[] followers;
        CancellationTokenSource? cts;
        lock (_lock)
        {
            // Роль Stopped — новые входы видят остановку и закрывают линк, не регистрируя
            _role = LanRole.Stopped;
            cts = _cts;
            _cts = null;
            up = _upstream;
            _upstream = null;
            side = _side;
            _side = null;
            _feedViaUpstream = false;
            followers = _followers.Values.ToArray();
            _followers.Clear();
            _leaderId = null;
            _endpoint = null;
            // Снять с листинга до закрытия сокетов
            _discovery.Advertise(null);
        }
        // Cancelling stops the tick loop. Closing the upstream and followers makes their receive
        // loops exit and run their cleanup.
        cts?.Cancel();
        up?.Close();
        side?.Close();
        foreach (LanPeer f in followers)
            f.Close();
        _network.Close();
        _changes.Fire();
    }

    // Эпоха очистки: растёт на каждом Wipe
    internal int WipeGeneration { get; private set; }

    // Закрывает хранилище лога
    public void CloseStore() { lock (_lock) _log.Dispose(); }

    /// <summary>
    /// Clears replicated data, caches and PII. Role, links and the log id are kept, so the node
    /// stays in the mesh with an emptied log.
    /// </summary>
    public void Wipe()
    {
        lock (_lock)
        {
            WipeGeneration++;
            _log.Clear();
            _unacked.Clear();
            _bridgeHeld.Clear();
            _feed.Clear();
            _docs.Clear();
            _waiter.Clear();
            _pii.Wipe();
            _arrivedAtMs.Clear();
        }
        _changes.Fire();
    }

    public void Publish(IEnumerable<LanEntry> list) => PublishChecked(list);

    // false — запись не вмещается в кадр: не в лог и не в _unacked
    public bool PublishChecked(IEnumerable<LanEntry> list)
    {
        // Entries for another location or owner are dropped silently, and PII in redacted v2
        // entries is sanitized before storage.
        List<LanEntry> entries = list.Where(Accepts).Select(LanPii.SanitizeRedactedV2Entry).ToList();
        if (entries.Count == 0)
            return true;

        lock (_lock)
        {
            // The whole batch is rejected if the log refuses any entry. Entries that were stored
            // but did not change anything produce no traffic.
            if (!_log.TryUpsertAll(entries, out IReadOnlyList<LanEntry> changed))
                return false;
            if (changed.Count == 0)
                return true;

            // A leader sends the changes straight to its followers. A follower records them as
            // unacked and offers them to its upstream, filtered by what that leader's caps can
            // take.
            if (_role == LanRole.Leader)
                BroadcastLocked(changed);
            else
            {
                foreach (LanEntry e in changed)
                    AddUnacked(e.OperationId);

                // Without an upstream the entries stay only in _unacked and go out with the next
                // PushUnackedAsync after a sync.
                if (_upstream is { } up)
                    OfferEntriesLocked(up, "push", changed.Where(e => LanPii.CanPushToLeader(e, up.Ident?.Caps)).Select(e => ((long?)null, e)));
            }
        }
        _changes.Fire();
        return true;
    }

    // Запись принимается, только если относится к нашей локации и владельцу
    private bool Accepts(LanEntry e) => e.AcceptedBy(_locationId, OwnerId);

    // Ключ по тегу объявления (до двух тегов: v1/v2)
    private ILanAuth? AuthFor(LanAdvert ad) =>
        _auths.FirstOrDefault(a => a.OwnsTag(ad.Tag) || ad.Tag2 is not null && a.OwnsTag(ad.Tag2));

    /// <summary>
    /// True when any local key owns the advert's primary or secondary tag.
    /// </summary>
    public bool OwnsAdvert(LanAdvert ad) => AuthFor(ad) is not null;

    // Роль моста: по уровню допуска или по сертификату моста
    private static bool BridgeOf(ILanAuth auth, LanIdent peer, LanAdmission level) =>
        level is LanAdmission.BridgeLevel || auth.Identity.IsBridge(peer);

    // Уровень допуска, сверенный с рангом пира
    private static LanAdmission AdmitChecked(ILanAuth auth, LanIdent peer)
    {
        // The identity's admission level is passed to LanRank together with the peer's surface,
        // tier and bridge role. The bridge check runs only when the level is not already Rejected.
        LanAdmission level = auth.Identity.Admit(peer);
        return LanRank.RankChecked(
            peer.Surface,
            peer.Tier,
            level,
            level is not LanAdmission.Rejected && BridgeOf(auth, peer, level));
    }

    // Своя запись, которую мост принёс бит-в-бит такой же, как в нашем логе
    private bool HeldByBridgeLocked(LanEntry e)
    {
        // Only this node's own operations count, and only when the bridge marked them as carried
        // and the local copy has identical envelope bytes.
        if (e.Origin == NodeId && LanNativeRpc.CarriedByBridge(e) &&
            _log.Get(e.OperationId) is { } mine)
            return LanNativeRpc.SameBytes(mine.EnvelopeJson, e.EnvelopeJson);
        return false;
    }

    private void AddUnacked(string op) => _unacked.Add(op);

    // ── Постановка в выходящую очередь пира ───────────────────────────────

    private void OfferEntriesLocked(LanPeer to, string kind,
        IEnumerable<(long? lseq, LanEntry entry)> items)
    {
        // Stops at the first frame the peer refuses, so later frames are never queued ahead of a
        // missing one.
        foreach (LanOutFrame frame in FramesLocked(kind, items))
            if (!to.OfferFrame(frame))
                return;
    }

    // Пакеты по лимиту размера кадра; непролезающая запись учитывается в _oversized
    private List<LanOutFrame> FramesLocked(
        string kind, IEnumerable<(long? lseq, LanEntry entry)> items) =>
        [.. LanFrames.Split(kind, items, _timing.Batch, _timing.BatchBytes,
            e => _oversized.Add(e.OperationId)).Select(f => new LanOutFrame(f, false))];

    // ── Жизненный цикл ─────────────────────────────────────────────────────

    internal void Tick()
    {
        // One pass of the state machine. Decisions are made under _lock and held in locals, and
        // the actions that need the network or other locks run after the lock is released.
        long now = _clock();
        LanAdvert? down = null;
        LanAdvert? sideAd = null;
        bool stepDown = false;
        bool becomeLeader = false;
        bool abdicate = false;
        bool pruned = false;

        lock (_lock)
        {
            // After Stop, ticks still queued do nothing.
            if (_role == LanRole.Stopped) return;

            // Истекшие подозрения
            foreach (string id in _suspects.Where(kv => kv.Value <= now).Select(kv => kv.Key).ToList())
                _suspects.Remove(id);
            // A redirect hint expires after SuspectMs, so a stale hint cannot keep steering leader
            // choice.
            if (_redirectHint is { } h && now - h.at > _timing.SuspectMs)
                _redirectHint = null;

            // Retention: завершённые записи старше окна — вон из лога
            if (now - _lastPrune > _timing.PruneEveryMs)
            {
                _lastPrune = now;
                // Runs at most once every PruneEveryMs. With the defaults, every 10 minutes it
                // drops settled entries older than 24 hours, and it notifies only if something was
                // removed.
                pruned = _log.Prune(now - _timing.KeepSettledMs) > 0;
            }

            // Only peers whose tag matches one of our keys are candidates. This node's own advert
            // is ignored.
            List<LanAdvert> ads = [.. _discovery.Adverts.Where(a => a.NodeId != NodeId && AuthFor(a) is not null)];
            // While a follow attempt is running, no new election decision is made. This keeps two
            // connect attempts from starting at once.
            if (!_connecting)
            {
                LanRank.Key me = MyKey();
                switch (_role)
                {
                    case LanRole.Searching:
                        // A known leader or the redirect target is preferred as soon as one is
                        // visible, even before SettleMs has passed.
                        down = Best(ads.Where(a => (a.Leader || _redirectHint?.node == a.NodeId) && !_suspects.ContainsKey(a.NodeId)));
                        // With default timing, a node started at 0 that sees no leader compares
                        // ranks on the first tick at or after 2500 ms.
                        if (down is null && now - _startedAt >= _timing.SettleMs)
                        {
                            LanAdvert? best = Best(ads.Where(a => !_suspects.ContainsKey(a.NodeId)));
                            // If this node outranks every non-suspected advert, or sees none, it
                            // leads. Otherwise it starts or continues waiting on the best
                            // candidate.
                            if (best is null || me > LanRank.Of(best))
                                becomeLeader = true;
                            else if (_waitingFor is { } w && w.node == best.NodeId)
                            {
                                // Старший кандидат так и не стал лидером — под подозрение
                                if (now - w.at >= _timing.LeaderWaitMs)
                                {
                                    // With the defaults, a candidate chosen at 2500 ms that is
                                    // still not leading by 6500 ms is ignored for 10 s. The next
                                    // best advert is then considered.
                                    _suspects[best.NodeId] = now + _timing.SuspectMs;
                                    _waitingFor = null;
                                }
                            }
                            else
                                _waitingFor = (best.NodeId, now);
                        }
                        break;
                    case LanRole.Leader:
                        // Two leaders can exist after a partition. Only the lower-ranked one steps
                        // down, by following the higher-ranked leader it sees.
                        down = Best(ads.Where(a => a.Leader && !_suspects.ContainsKey(a.NodeId) && LanRank.Of(a) > me));
                        stepDown = down is not null;
                        // Пассивный лидер уступает, если среди последователей есть пригодный
                        if (down is null && _passive && _followers.Values.Any(f => f.Tier > -1))
                            abdicate = true;
                        break;
                }

                // Set under the same lock as the decision, so the next tick cannot start a second
                // attempt before the task runs.
                if (down is not null) _connecting = true;
            }

            // Runs after _connecting is set, so no side link is started in the same pass as a
            // follow attempt.
            sideAd = PickSideLocked(ads, now);
            if (sideAd is not null) _sideConnecting = true;
        }

        // Fired outside the lock because subscribers may call back into the node.
        if (pruned) _changes.Fire();

        // Runs on every tick, so a gossip state that changes locally still reaches peers without
        // any incoming frame.
        SpreadGossip();

        if (sideAd is not null)
            _ = Task.Run(async () =>
            {
                try { await SideLinkAsync(sideAd).ConfigureAwait(false); }
                catch (Exception) { }
            });

        // Abdicating or becoming leader ends the pass. The side link task above may still have
        // been started.
        if (abdicate) { Abdicate(); return; }
        if (becomeLeader) { BecomeLeader(); return; }
        if (down is not null)
        {
            LanAdvert target = down;
            // The follow session runs in the background. The finally block clears _connecting even
            // when the attempt fails early, which lets Tick try again on the next pass.
            _ = Task.Run(async () =>
            {
                try { await FollowLeaderAsync(target, stepDown).ConfigureAwait(false); }
                catch (Exception) { }
                finally { lock (_lock) _connecting = false; }
            });
        }
    }

    /// <summary>
    /// Keeps the first advert among equal ranks, so ties follow discovery order.
    /// </summary>
    private static LanAdvert? Best(IEnumerable<LanAdvert> ads)
    {
        LanAdvert? best = null;
        foreach (LanAdvert a in ads)
            if (best is null || LanRank.Of(a) > LanRank.Of(best))
                best = a;
        return best;
    }

    /// <summary>
    /// Comparisons use tier, then start time, then node id as defined by LanRank.Key. Adverts and
    /// idents carry the same three values.
    /// </summary>
    private LanRank.Key MyKey() => new(MyTier(), _sinceMs, NodeId);

    // Свой тир по типу поверхности, зарядке и пассивности
    private int MyTier() => LanRank.Tier(_surface, _charging(), _passive);

    /// <summary>
    /// Checks Searching again under the lock, because Tick decided this after releasing it. A new
    /// log id is drawn, and unacked ids are cleared since this node's own log is now the reference.
    /// </summary>
    private void BecomeLeader()
    {
        lock (_lock)
        {
            if (_role != LanRole.Searching) return;
            _role = LanRole.Leader;
            _leaderId = NodeId;
            _waitingFor = null;
            _log.Lead(_logIdFactory());
            _unacked.Clear();
        }
        Advertise();
        _changes.Fire();
    }

    /// <summary>
    /// Hands leadership back: the log returns to follow mode, and the follow cursor is reset to
    /// zero so the next sync with another leader starts from a full state.
    /// </summary>
    private void Abdicate()
    {
        LanPeer[] followers;
        lock (_lock)
        {
            if (_role != LanRole.Leader) return;
            _role = LanRole.Searching;
            _leaderId = null;
            _waitingFor = null;
            _log.Follow();
            _followLogId = null;
            _followLseq = 0;
            followers = [.. _followers.Values];
            _followers.Clear();
        }
        foreach (LanPeer f in followers)
        {
            // The redirect carries no leader field. Followers therefore get no hint and search
            // again on their own.
            f.Offer(new JsonObject { ["t"] = "redirect" });
            f.CloseAfterFlush();
        }
        Advertise();
        _changes.Fire();
    }

    /// <summary>
    /// Repeated suspicion overwrites the deadline instead of extending it.
    /// </summary>
    private void Suspect(string id, long ms)
    {
        lock (_lock)
            _suspects[id] = _clock() + ms;
    }

    // ── Сессия с ведущим ───────────────────────────────────────────────────

    private async Task FollowLeaderAsync(LanAdvert ad, bool stepDown)
    {
        // Client side of a leader session: connect, handshake, ident exchange, take over the role,
        // then read frames until the link ends. Each failure before takeover puts the advertised
        // node under suspicion, so Tick picks another candidate.
        Timing t = _timing;

        // A null second item means no link within HandshakeMs. A link that arrives late is closed
        // by the callback passed here.
        ILanLink? link = (await LanAsync.Within(t.HandshakeMs, async () =>
        {
            try { return await _network.ConnectAsync(ad.Host, ad.Port).ConfigureAwait(false); }
            catch (Exception) { return null; }
        }, null, l => l?.Close()).ConfigureAwait(false)).Item2;
        if (link is null) { Suspect(ad.NodeId, t.SuspectMs); return; }

        ILanAuth? auth = AuthFor(ad);
        if (auth is null) { link.Close(); Suspect(ad.NodeId, t.SuspectMs); return; }
        LanHandshakeResult? hs = (await LanAsync.Within(t.HandshakeMs,
            () => auth.ClientAsync(link, _rnd), link.Close, null).ConfigureAwait(false)).Item2;
        LanSecureLink? secure = hs?.SecureLink;
        if (secure is null) { link.Close(); Suspect(ad.NodeId, t.SuspectMs); return; }

        // The client sends its ident first and then reads the leader's, which is the reverse of
        // the order in ServeAsync. The two sides must keep this order.
        JsonObject mine = MyIdent(auth, false);
        LanIdent? peer = (await LanAsync.Within(t.HandshakeMs, async () =>
        {
            try { await secure.SendAsync(mine).ConfigureAwait(false); }
            catch (IOException) { return null; }
            JsonObject? m = await secure.ReceiveAsync().ConfigureAwait(false);
            if (m is null) return null;
            LanIdent? ident = LanIdent.FromJson(m);
            return ident is null ? null : ident with { Cert = secure.Peer };
        }, secure.Close, null).ConfigureAwait(false)).Item2;

        LanAdmission? peerLevel = peer is null ? null : AdmitChecked(auth, peer);
        // The ident must name the node that was advertised and must pass admission. A mismatch or
        // a rejection counts as a failed attempt.
        if (peer is null || peer.NodeId != ad.NodeId || peerLevel is null || peerLevel is LanAdmission.Rejected)
        { secure.Close(); Suspect(ad.NodeId, t.SuspectMs); return; }
        // Узел уже не лидер — ненадолго под подозрение
        if (!peer.Leader) { secure.Close(); Suspect(ad.NodeId, t.RetryMs); return; }
        // Сверка ранга заново по присланному ident
        if (stepDown && new LanRank.Key(peer.Tier, peer.SinceMs, peer.NodeId) <= MyKey())
        { secure.Close(); Suspect(ad.NodeId, t.SuspectMs); return; }

        // The peer keeps its key, admission level, bridge flag and grant claims. Later idents and
        // gossip can replace them through Recheck.
        var up = new LanPeer(peer.NodeId, secure, peer.Tier, peer, BridgeOf(auth, peer, peerLevel), auth, peerLevel, _outLimits, auth.Identity.ClaimsOf(peer));
        LanPeer[] drop;
        string? departState;
        long departLseq;
        lock (_lock)
        {
            // The role may have changed while the handshake ran. A searching node always follows,
            // and a leader follows only when this attempt was a step-down.
            bool ok = _role switch
            {
                LanRole.Searching => true,
                LanRole.Leader => stepDown,
                _ => false
            };
            if (!ok)
            { secure.Close(); return; }
            // Any followers of this node are redirected to the new leader. They are not relayed
            // through this node.
            drop = _followers.Values.ToArray();
            _followers.Clear();
            // A leader that steps down switches its log to follow mode and resets the cursor, so
            // the sync below asks for a full state.
            if (_role == LanRole.Leader)
            {
                _log.Follow();
                _followLogId = null;
                _followLseq = 0;
            }
            _role = LanRole.Follower;
            _leaderId = peer.NodeId;
            _upstream = up;
            // The attempt is over once the link is taken; the follow session itself is not.
            _connecting = false;
            // Read under the same lock as the takeover. A follower that had a cursor resumes from
            // it with the new leader.
            departState = _followLogId;
            departLseq = _followLseq;
        }
        foreach (LanPeer f in drop)
        {
            f.Offer(new JsonObject { ["t"] = "redirect", ["leader"] = peer.NodeId });
            f.CloseAfterFlush();
        }
        Advertise();
        _changes.Fire();

        up.StartWriter(t.PingMs);
        // For example, {"t":"sync","lseq":120,"logId":"L"}. The leader answers with a full state
        // if its log id differs from L or is missing.
        var sub = new JsonObject { ["t"] = "sync", ["lseq"] = departLseq };
        if (departState is not null) sub["logId"] = departState;
        up.Offer(sub);

        if (auth.Gossip is { } spread)
            up.Offer(spread.Snapshot());

        // Лента через ведущего-мост: боковой пир больше не нужен
        bool feedUp = _feedKinds.Count > 0 && peer.Surface == "bridge" &&
            peer.HasCap("feed-v1") && up.IsBridge;
        // The feed comes from the leader only if feed kinds are tracked and the leader is a bridge
        // surface with feed-v1 and a bridge role. Any side link is then closed, as the feed now
        // arrives on the upstream.
        if (feedUp)
        {
            LanPeer? sw;
            lock (_lock)
            {
                _feedViaUpstream = true;
                _feedUpstreamNode = peer.NodeId;
                sw = _side;
                _side = null;
            }
            sw?.Close();
            up.Offer(FeedSub());
            if (DocsFrom(peer))
                up.Offer(DocSub());
        }

        // full and received track the current state burst. After a full state, received lists the
        // operations the leader already has, so PushMissingAsync can skip them.
        bool full = false;
        HashSet<string> received = new(StringComparer.Ordinal);
        bool redirectedAway = false, reading = true;
        try
        {
        while (reading)
        {
            // A leader silent for DeadMs ends the session like a closed link. Pings sent by the
            // writer keep a healthy link from reaching that limit.
            JsonObject? msg = (await LanAsync.Within(t.DeadMs, secure.ReceiveAsync, secure.Close, null).ConfigureAwait(false)).Item2;
            if (msg is null) break;
            string? type = JsonText.Str(msg, "t");
            switch (type)
            {
                case "state":
                    // A full state restarts the follow cursor at zero, because lseq values of the
                    // previous log no longer apply.
                    full = LanJson.LanBool(msg, "full") == true;
                    received.Clear();
                    if (full)
                        // Полное состояние с нуля: прогресс по lseq начинается заново
                        lock (_lock)
                            _followLseq = 0;
                    break;
                case "delta":
                    {
                        // Entries with a missing n get lseq 0, so they never move the follow
                        // cursor.
                        IReadOnlyList<(long lseq, LanEntry entry)> items = DecodeDelta(msg);
                        long at = _clock();
                        bool touched;
                        lock (_lock)
                        {
                            _lastExchangeAtMs = at;
                            up.LastExchangeAtMs = at;
                            // Что принимается от ведущего, решает его уровень допуска
                            IReadOnlyList<(long lseq, LanEntry entry)> accepted = up.Level switch
                            {
                                LanAdmission.FullLevel or LanAdmission.BridgeLevel => items,
                                LanAdmission.KitchenLevel =>
                                    items.Where(x => x.entry.Origin != up.NodeId || _log.StateOf(x.entry.OperationId) is not null || auth.KitchenEntryOk(x.entry, secure.Peer)).ToList(),
                                _ => items.Where(x => x.entry.AdmittedFrom(up.NodeId)).ToList()
                            };
                            // Свои записи, которые принёс мост
                            List<string> held = up.Level is LanAdmission.BridgeLevel
                                ? accepted.Where(x => HeldByBridgeLocked(x.entry)).Select(x => x.entry.OperationId).ToList()
                                : [];
                            // Entries that fail Accepts still count below for acks and the cursor,
                            // but they are not stored.
                            IReadOnlyList<LanEntry> changed = _log.UpsertAll(accepted.Select(x => x.entry).Where(Accepts).Select(LanPii.SanitizeRedactedV2Entry));
                            foreach (string op in held)
                                _bridgeHeld.Add(op);
                            // Записи от моста помечаются, чтобы не уходить ему назад
                            if (up.IsBridge)
                                _log.MarkBridge(accepted.Select(x => x.entry.OperationId).ToList(), up.NodeId);
                            foreach ((long lseq, LanEntry entry) in accepted)
                            {
                                if (entry.Origin != NodeId) _arrivedAtMs.TryAdd(entry.OperationId, at);
                                // PII не держится после терминального статуса
                                ErasePiiIfTerminal(entry);
                                // The state after the merge is compared with the incoming state.
                                // If this node already holds a newer state, for example rank 3
                                // against an incoming rank 2, the operation stays unacked and is
                                // pushed again later. An operation missing from the log ranks as 0
                                // and is treated as acked.
                                if ((_log.StateOf(entry.OperationId) is { } stNow ? LanEntryStates.Rank(stNow) : 0) <=
                                    LanEntryStates.Rank(entry.State))
                                {
                                    _unacked.Remove(entry.OperationId);
                                    received.Add(entry.OperationId);
                                }
                                // The cursor only moves forward, so out-of-order deltas cannot
                                // move it back.
                                if (lseq > _followLseq) _followLseq = lseq;
                            }
                            touched = changed.Count > 0 || accepted.Count > 0;
                        }
                        if (touched)
                            _changes.Fire();
                        break;
                    }
                case "synced":
                    // Догон закончен: закрепляем logId и lseq ведущего
                    lock (_lock)
                    {
                        _followLogId = JsonText.Str(msg, "logId");
                        if (LanJson.LanLong(msg, "lseq") is { } sn && sn > _followLseq)
                            _followLseq = sn;
                    }
                    // After a full state, this node pushes every log entry the leader did not
                    // send. Otherwise it only re-pushes its unacked operations.
                    if (full)
                        await PushMissingAsync(up, received, up.IsBridge ? up.NodeId : null).ConfigureAwait(false);
                    else
                        await PushUnackedAsync(up).ConfigureAwait(false);
                    // Waiter mesh state and own PII are offered only once the log is in sync, so
                    // the leader gets them after the entries they refer to.
                    SendUpstreamWaiterCatchUp(up);
                    full = false;
                    received.Clear();
                    break;
                case "redirect":
                    // The loop ends after a redirect. The named leader, if it is another node,
                    // becomes the hint that the next Tick searches for.
                    redirectedAway = true;
                    reading = false;
                    if (JsonText.Str(msg, "leader") is { Length: > 0 } to && to != NodeId)
                        lock (_lock)
                            _redirectHint = (to, _clock());
                    break;
                case "feed.err":
                case "feed":
                case "feed.same":
                    // Feed and document frames are ignored when this session was not set up as the
                    // feed source.
                    if (!feedUp)
                        break;
                    OnFeedFrame(msg, peer.NodeId);
                    break;
                case "doc.gone":
                case "doc":
                case "doc.err":
                    if (!feedUp || !DocsFrom(peer))
                        break;
                    OnDocFrame(msg, peer.NodeId);
                    break;
                case "gossip":
                    OnGossip(up, msg);
                    break;
                case "ident":
                    // An ident that fails admission has already closed the link in Recheck, and
                    // the loop stops reading.
                    if (!Recheck(up, msg)) reading = false;
                    break;
                case "kds.draft":
                    if (msg["draft"] is JsonObject dOnly)
                        KdsDraftReceived?.Invoke(dOnly);
                    break;
                case "ping":
                    lock (_lock) _lastPingAtMs = _clock();
                    break;
                default:
                    if (LanWaiterFrames.IsWaiterEphemeralType(type))
                        OnWaiterFrame(up, msg, asLeader: false);
                    break;
            }
        }
        }
        finally
        {
        // Cleanup runs on every exit path, including exceptions from the reading loop.
        up.Close();

        lock (_lock)
        {
            _waiter.RemovePresenceByOrigin(peer.NodeId);
            if (feedUp && _feedUpstreamNode == peer.NodeId)
            {
                _feedViaUpstream = false;
                _feedUpstreamNode = null;
            }
            // Only the session that still owns _upstream resets the role. A session replaced in
            // the meantime leaves the newer state alone.
            if (ReferenceEquals(_upstream, up))
            {
                _upstream = null;
                _leaderId = null;
                if (_role == LanRole.Follower)
                    _role = LanRole.Searching;
                // The lost leader gets a RetryMs pause before it can be chosen again. With the
                // defaults, that is 1 s.
                _suspects[ad.NodeId] = _clock() + t.RetryMs;
            }
            // После redirect бывший ведущий ненадолго под подозрением
            if (redirectedAway)
                _suspects[ad.NodeId] = _clock() + t.RetryMs;
        }
        Advertise();
        _changes.Fire();
        }
    }

    // ── Сессия с последователем ────────────────────────────────────────────

    private async Task ServeAsync(ILanLink link)
    {
        // Server side of a session, called for each incoming link. It handshakes, reads the peer's
        // ident, then registers a follower if this node leads or redirects otherwise.
        Timing t = _timing;
        (ILanAuth? auth, LanHandshakeResult? hs) = (await LanAsync.Within(t.HandshakeMs,
            () => ServerHandshakeAsync(link), link.Close, null).ConfigureAwait(false)).Item2;
        LanSecureLink? secure = hs?.SecureLink;
        if (auth is null || secure is null) { link.Close(); return; }

        // The server reads the ident first and then sends its own, matching the order used by
        // FollowLeaderAsync and SideLinkAsync.
        LanIdent? peer = (await LanAsync.Within(t.HandshakeMs, async () =>
        {
            JsonObject? m = await secure.ReceiveAsync().ConfigureAwait(false);
            if (m is null) return null;
            LanIdent? ident = LanIdent.FromJson(m);
            return ident is null ? null : ident with { Cert = secure.Peer };
        }, secure.Close, null).ConfigureAwait(false)).Item2;
        LanAdmission? peerLevel = peer is null ? null : AdmitChecked(auth, peer);
        // Links from this node itself, links whose ident is marked side, and peers without
        // admission are closed without any reply.
        if (peer is null || peer.NodeId == NodeId || peer.Side || peerLevel is null || peerLevel is LanAdmission.Rejected)
        {
            secure.Close();
            return;
        }

        try { await secure.SendAsync(MyIdent(auth)).ConfigureAwait(false); }
        catch (IOException) { secure.Close(); return; }

        var follower = new LanPeer(peer.NodeId, secure, peer.Tier, peer, BridgeOf(auth, peer, peerLevel), auth, peerLevel, _outLimits, auth.Identity.ClaimsOf(peer));
        string? redirectTo = null;
        bool accepted = false;
        LanPeer? replacedFollower = null;
        lock (_lock)
        {
            // A node that reconnects replaces its older instance. The old instance is closed
            // outside the lock, and its loop then ends without removing the new entry.
            if (_role == LanRole.Leader)
            {
                // Переподключившийся замещает свой старый экземпляр
                _followers.TryGetValue(peer.NodeId, out replacedFollower);
                _followers[peer.NodeId] = follower;
                accepted = true;
            }
            else
                redirectTo = _leaderId;
        }

        // Вне _lock
        replacedFollower?.Close();

        // A non-leader answers with a redirect naming its current leader, if it knows one, and
        // closes the link.
        if (!accepted)
        {
            var r = new JsonObject { ["t"] = "redirect" };
            if (redirectTo is not null) r["leader"] = redirectTo;
            try { await secure.SendAsync(r).ConfigureAwait(false); } catch (IOException) { }
            secure.Close();
            return;
        }

        // The gossip snapshot is queued right after the writer starts, so admission data reaches
        // the follower before any sync reply.
        follower.StartWriter(t.PingMs);

        if (auth.Gossip is { } spread)
            follower.Offer(spread.Snapshot());

        _changes.Fire();
        bool serving = true;
        while (serving)
        {
            JsonObject? msg = (await LanAsync.Within(t.DeadMs, secure.ReceiveAsync, secure.Close, null).ConfigureAwait(false)).Item2;
            if (msg is null) break;
            string? type = JsonText.Str(msg, "t");
            switch (type)
            {
                case "sync":
                    await ServeSyncAsync(follower, msg).ConfigureAwait(false);
                    break;
                case "push":
                    {
                        // Service-level peers cannot add entries. Bridges may only push open
                        // entries, and kitchens only their own entries that KitchenEntryOk
                        // accepts.
                        LanAdmission lvl = follower.Level;
                        // Узел обслуживания не источник записей
                        if (lvl is LanAdmission.ServiceLevel) break;
                        // Мост — только открытые; кухня — только свои допустимые;
                        // остальные — по правилу допуска записи
                        List<LanEntry> entries = DecodeEntries(msg)
                            .Where(e => Accepts(e) && (lvl switch
                        {
                            LanAdmission.BridgeLevel => e.IsOpen,
                            LanAdmission.KitchenLevel => e.Origin == peer.NodeId && auth.KitchenEntryOk(e, secure.Peer),
                            _ => e.AdmittedFrom(peer.NodeId)
                        })).Select(LanPii.SanitizeRedactedV2Entry).ToList();
                        // pushed is set only if this node still leads inside the lock. Pushes that
                        // arrive after stepping down are dropped without notification.
                        bool pushed = false;
                        long at = _clock();
                        lock (_lock)
                        {
                            _lastExchangeAtMs = at;
                            follower.LastExchangeAtMs = at;
                            if (_role == LanRole.Leader)
                            {
                                foreach (LanEntry e in entries)
                                {
                                    if (e.Origin != NodeId) _arrivedAtMs.TryAdd(e.OperationId, at);
                                    ErasePiiIfTerminal(e);
                                }
                                // Operations that did not change the log are answered with this
                                // node's current version and lseq. The follower then converges to
                                // it and can mark them acked.
                                IReadOnlyList<LanEntry> upserted = _log.UpsertAll(entries);
                                // Не принятые записи: последователю возвращается наша версия
                                HashSet<string> changedIds = upserted.Select(c => c.OperationId)
                                    .ToHashSet(StringComparer.Ordinal);
                                var deltaConflicting = new List<(long, LanEntry)>();
                                foreach (LanEntry entry in entries.Where(x => !changedIds.Contains(x.OperationId)))
                                    if (_log.LseqFor(entry.OperationId) is { } lseq && _log.Get(entry.OperationId) is { } current)
                                        deltaConflicting.Add((lseq, current));
                                List<(long?, LanEntry)> back = FilterDeltaForPeer(follower, deltaConflicting.Select(x => ((long?)x.Item1, x.Item2)));
                                if (back.Count > 0)
                                    OfferEntriesLocked(follower, "delta", back);
                                // The broadcast also reaches the sender unless it is in sync mode.
                                // The echoed delta is what clears the operation from the sender's
                                // unacked set.
                                if (upserted.Count > 0)
                                    BroadcastLocked(upserted);
                                pushed = true;
                            }
                        }
                        if (!pushed) break;
                        _changes.Fire();
                        break;
                    }
                case "yield.ready":
                    OnYieldReady(follower, msg);
                    break;
                case "gossip":
                    OnGossip(follower, msg);
                    break;
                case "ident":
                    if (!Recheck(follower, msg)) serving = false;
                    break;
                case "kds.draft":
                    OnKdsDraft(follower, msg);
                    break;
                case "ping":
                    lock (_lock) _lastPingAtMs = _clock();
                    break;
                default:
                    if (LanWaiterFrames.IsWaiterEphemeralType(type))
                        OnWaiterFrame(follower, msg, asLeader: true);
                    break;
            }
        }
        // Reached when the receive fails, when DeadMs passes, or after a failed ident recheck.
        follower.Close();

        lock (_lock)
        {
            _waiter.RemovePresenceByOrigin(peer.NodeId);
            // Removes the entry only if it is still this instance, so a reconnect that already
            // replaced it stays registered.
            if (_followers.TryGetValue(peer.NodeId, out LanPeer? cur) && ReferenceEquals(cur, follower))
                _followers.Remove(peer.NodeId);
        }
        _changes.Fire();
    }

    /// <summary>
    /// The draft is raised locally and relayed to every other follower as the same frame. No log
    /// entry is written.
    /// </summary>
    private void OnKdsDraft(LanPeer from, JsonObject msg)
    {
        // Черновик принимается только от полного пира и ретранслируется остальным последователям
        if (from.Level is not LanAdmission.FullLevel || msg["draft"] is not JsonObject draft) return;
        KdsDraftReceived?.Invoke(draft);
        lock (_lock)
            foreach (LanPeer f in _followers.Values)
                if (!ReferenceEquals(f, from)) f.Offer(msg);
    }

    // Входящий черновик KDS — на фоновом потоке
    public event Action<JsonObject>? KdsDraftReceived;

    public void PublishKdsDraft(JsonObject draft)
    {
        // Deep-cloned because a JsonNode can belong to only one parent, so the caller's draft
        // object stays usable.
        var msg = new JsonObject { ["t"] = "kds.draft", ["draft"] = draft.DeepClone() };
        lock (_lock)
        {
            if (_role == LanRole.Leader)
            {
                foreach (LanPeer f in _followers.Values)
                    f.Offer(msg);
            }
            else if (_upstream is { } up)
                up.Offer(msg);
        }
    }

    /// <summary>
    /// These events fire on the thread reading the link, after the cache accepted a frame that
    /// changed something.
    /// </summary>
    public event Action<LanWaiterFrames.OrderAcceptClaim>? OrderAcceptClaimReceived;

    public event Action<LanWaiterFrames.HallPatch>? HallPatchReceived;

    public event Action<LanWaiterFrames.StoplistPatch>? StoplistPatchReceived;

    public event Action<LanWaiterFrames.WaiterPresence>? WaiterPresenceReceived;

    public event Action<LanWaiterFrames.ChatMsg>? ChatMsgReceived;

    public event Action<LanWaiterFrames.ReservationSnap>? ReservationSnapReceived;

    public event Action<LanWaiterFrames.TicketDelta>? TicketDeltaReceived;

    public event Action<LanWaiterFrames.PiiShare>? PiiShareReceived;

    public LanWaiterFrames.HallPatch WaiterHall()
    {
        lock (_lock)
            return _waiter.Hall;
    }

    public IReadOnlyDictionary<string, bool> WaiterEffectiveStoplist()
    {
        lock (_lock)
            return _waiter.EffectiveStoplist(_clock());
    }

    public LanWaiterFrames.ReservationSnap WaiterReservations()
    {
        lock (_lock)
            return _waiter.Reservations;
    }

    public IReadOnlyDictionary<string, LanWaiterFrames.OrderAcceptClaim> WaiterActiveClaims()
    {
        lock (_lock)
            return _waiter.ActiveClaims(_clock());
    }

    public LanWaiterFrames.OrderAcceptClaim? WaiterClaimFor(string orderId)
    {
        lock (_lock)
            return _waiter.ClaimFor(orderId, _clock());
    }

    public void ClearOrderAcceptClaim(string orderId)
    {
        lock (_lock)
            _waiter.ClearClaim(orderId);
        _changes.Fire();
    }

    public IReadOnlyList<LanWaiterFrames.WaiterPresence> WaiterActivePresences()
    {
        lock (_lock)
            return _waiter.ActivePresences(_clock());
    }

    public IReadOnlyList<LanWaiterFrames.ChatMsg> WaiterChatMessages(string channelId)
    {
        lock (_lock)
            return _waiter.ChatMessages(channelId, _clock());
    }

    // Публикация mesh-кадров от своего узла: проверка локации и размера,
    // принятие в кэш и рассылка
    public bool PublishOrderAcceptClaim(LanWaiterFrames.OrderAcceptClaim claim)
    {
        // Every publish below follows the same steps: the location must match, the frame must fit
        // the size limit for its type, and the cache must accept it. Only then is the frame
        // offered to peers. A false result means nothing was sent.
        JsonObject obj = claim.ToJson();
        if (claim.Loc != _locationId || !LanWaiterFrames.WithinSizeLimit("order.accept.claim", obj))
            return false;
        long now = _clock();
        lock (_lock)
        {
            if (!_waiter.AcceptClaim(claim, now))
                return false;
            OfferWaiterFrameLocked(obj, from: null);
        }
        _changes.Fire();
        return true;
    }

    public bool PublishHallPatch(LanWaiterFrames.HallPatch patch)
    {
        JsonObject obj = patch.ToJson();
        if (patch.Loc != _locationId || !LanWaiterFrames.WithinSizeLimit("hall.patch", obj))
            return false;
        long now = _clock();
        lock (_lock)
        {
            if (!_waiter.AcceptHall(patch, now))
                return false;
            OfferWaiterFrameLocked(obj, from: null);
        }
        _changes.Fire();
        return true;
    }

    public bool PublishStoplistPatch(LanWaiterFrames.StoplistPatch patch)
    {
        JsonObject obj = patch.ToJson();
        if (patch.Loc != _locationId || !LanWaiterFrames.WithinSizeLimit("stoplist.patch", obj))
            return false;
        long now = _clock();
        lock (_lock)
        {
            if (!_waiter.AcceptStoplist(patch, now))
                return false;
            OfferWaiterFrameLocked(obj, from: null);
        }
        _changes.Fire();
        return true;
    }

    public bool PublishWaiterPresence(LanWaiterFrames.WaiterPresence presence)
    {
        // The TTL is clamped before serialising, so the cache and every receiver see the same
        // value.
        LanWaiterFrames.WaiterPresence clamped = presence with { TtlSec = presence.ClampedTtlSec };
        JsonObject obj = clamped.ToJson();
        if (clamped.Loc != _locationId || !LanWaiterFrames.WithinSizeLimit("waiter.presence", obj))
            return false;
        long now = _clock();
        lock (_lock)
        {
            if (!_waiter.AcceptPresence(clamped, now))
                return false;
            OfferWaiterFrameLocked(obj, from: null);
        }
        _changes.Fire();
        return true;
    }

    public bool PublishChatMsg(LanWaiterFrames.ChatMsg chat)
    {
        JsonObject obj = chat.ToJson();
        if (chat.Loc != _locationId || !LanWaiterFrames.WithinSizeLimit("chat.msg", obj))
            return false;
        long now = _clock();
        lock (_lock)
        {
            // Chat routing needs the sender's subject and sections from its grant, and each
            // follower as a chat peer. A node without a grant routes as service.
            LanWaiterFrames.ChatPeer selfPeer = SelfChatPeer();
            LanWaiterFrames.ChatRouteDecision route = LanWaiterFrames.RouteChat(
                _locationId, selfPeer, chat.Loc, chat.ChannelId, chat.AuthorSub,
                _followers.Values.Select(ChatPeerOf));
            if (!route.Admitted) return false;
            if (!_waiter.AcceptChat(chat, now))
                return false;
            // A leader delivers only to the followers that RouteChat selected. A follower hands
            // the frame to its leader, which routes it again.
            if (_role == LanRole.Leader)
            {
                HashSet<string> deliverTo = route.DeliverTo.ToHashSet(StringComparer.Ordinal);
                foreach (LanPeer f in _followers.Values)
                    if (deliverTo.Contains(f.NodeId))
                        f.Offer(obj);
            }
            else if (_upstream is { } up)
            {
                if (LanWaiterFrames.CanSendWaiterFrame(up.Ident?.Caps))
                    up.Offer(obj);
            }
        }
        _changes.Fire();
        return true;
    }

    public bool PublishReservationSnap(LanWaiterFrames.ReservationSnap snap)
    {
        JsonObject obj = snap.ToJson();
        if (snap.Loc != _locationId || !LanWaiterFrames.WithinSizeLimit("reservation.snap", obj))
            return false;
        long now = _clock();
        lock (_lock)
        {
            if (!_waiter.AcceptReservationSnap(snap, now))
                return false;
            OfferWaiterFrameLocked(obj, from: null);
        }
        _changes.Fire();
        return true;
    }

    public bool PublishTicketDelta(LanWaiterFrames.TicketDelta delta)
    {
        // Only the public part of the order payload is cached and sent, so ticket deltas carry no
        // PII.
        LanWaiterFrames.TicketDelta sanitized = delta.Payload is null
            ? delta
            : delta with { Payload = LanPii.SplitOrder(delta.Payload).PublicBody };
        JsonObject obj = sanitized.ToJson();
        if (sanitized.Loc != _locationId || !LanWaiterFrames.WithinSizeLimit("ticket.delta", obj))
            return false;
        lock (_lock)
        {
            if (!_waiter.AcceptTicketDelta(sanitized))
                return false;
            OfferWaiterFrameLocked(obj, from: null);
        }
        _changes.Fire();
        return true;
    }

    // Передача PII заказа или брони соседям с правом на неё
    public bool PublishPiiShare(string kind, string entityId, JsonObject data,
        string? operationId = null, string? toNode = null)
    {
        // Only order and reservation PII can be shared, and an empty entity id is refused.
        if (kind is not ("orders" or "reservations") ||
            string.IsNullOrEmpty(entityId))
            return false;
        long now = _clock();
        long seq = NextWaiterSeq();
        var share = new LanWaiterFrames.PiiShare(
            _locationId, kind, entityId, operationId, toNode, now, NodeId, seq, data);
        JsonObject obj = share.ToJson();
        if (!LanWaiterFrames.WithinSizeLimit("pii.share", obj))
            return false;
        lock (_lock)
        {
            // Without the right to send this kind, nothing is stored locally either.
            if (!LanPii.CanSendPii(SelfPeerAccess(), kind))
                return false;
            // Stored locally before sending, so SendFollowerWaiterCatchUp can replay it to
            // followers that connect later.
            _pii.Put(kind, entityId, operationId, share.Stamp, data, now);
            // A leader sends to each follower allowed to receive this kind from this origin,
            // respecting toNode. A follower sends to its leader only if the leader can accept the
            // hop.
            if (_role == LanRole.Leader)
            {
                foreach (LanPeer f in _followers.Values)
                    if (LanPii.CanReceivePii(PeerAccessOf(f), kind, NodeId, toNode))
                        f.Offer(obj);
            }
            else if (_upstream is { } up)
            {
                if (LanPii.CanLeaderAcceptPiiHop(PeerAccessOf(up), kind))
                    up.Offer(obj);
            }
        }
        _changes.Fire();
        return true;
    }

    // Рассылка mesh-кадра: лидер — всем последователям кроме отправителя,
    // последователь — своему ведущему, если кадр свой
    private void OfferWaiterFrameLocked(JsonObject msg, LanPeer? from)
    {
        // A leader relays to every follower that supports waiter frames except the sender. A
        // follower sends only frames it created itself, so frames from its leader are never echoed
        // back.
        if (_role == LanRole.Leader)
        {
            foreach (LanPeer f in _followers.Values)
                if (!ReferenceEquals(f, from))
                    if (LanWaiterFrames.CanSendWaiterFrame(f.Ident?.Caps))
                        f.Offer(msg);
        }
        else if (from is null && _upstream is { } up)
        {
            if (LanWaiterFrames.CanSendWaiterFrame(up.Ident?.Caps))
                up.Offer(msg);
        }
    }

    /// <summary>
    /// Handles one waiter mesh frame from a peer. asLeader is true when the frame came from a
    /// follower; only then are the sender checks below applied, before the frame is relayed to the
    /// other followers.
    /// </summary>
    private void OnWaiterFrame(LanPeer from, JsonObject msg, bool asLeader)
    {
        string? t = JsonText.Str(msg, "t");
        // Oversized frames and frames for another location are dropped before parsing.
        if (t is null || !LanWaiterFrames.WithinSizeLimit(t, msg)) return;
        // Кадры чужой локации не принимаются
        if (JsonText.Str(msg, "loc") != _locationId) return;

        long now = _clock();
        switch (t)
        {
            case "order.accept.claim":
            {
                LanWaiterFrames.OrderAcceptClaim? claim = LanWaiterFrames.OrderAcceptClaim.FromJson(msg);
                if (claim is null) return;
                // A follower may claim an order only for itself, with the subject from its own
                // grant and a grant section that carries the order right.
                if (asLeader)
                {
                    // Лидер принимает заявку только от полного пира о себе самом,
                    // с субъектом из его гранта и правом на заказы
                    if (from.Level is not LanAdmission.FullLevel) return;
                    if (claim.Origin != from.NodeId) return;
                    OfflineGrant.Claims? cl = from.Claims;
                    if (cl is null || cl.Sub != claim.BySub ||
                        !LanWaiterFrames.HasOrderRight(cl.Sections.Keys.ToList())) return;
                }
                lock (_lock)
                {
                    _lastExchangeAtMs = now;
                    from.LastExchangeAtMs = now;
                    bool changed = _waiter.AcceptClaim(claim, now);
                    if (changed && asLeader) OfferWaiterFrameLocked(msg, from);
                    // This break leaves the switch and releases the lock, so a frame the cache did
                    // not accept raises no event and no change.
                    if (!changed) break;
                }
                OrderAcceptClaimReceived?.Invoke(claim);
                _changes.Fire();
                break;
            }
            case "hall.patch":
            {
                LanWaiterFrames.HallPatch? patch = LanWaiterFrames.HallPatch.FromJson(msg);
                if (patch is null) return;
                if (asLeader)
                {
                    // Hall, stoplist and reservation patches need full or bridge level. A bridge
                    // may publish for other origins, and a full peer only for itself.
                    if (from.Level is not (LanAdmission.FullLevel or LanAdmission.BridgeLevel)) return;
                    // Не мост публикует только от своего имени
                    if (!from.IsBridge && patch.Origin != from.NodeId) return;
                }
                lock (_lock)
                {
                    _lastExchangeAtMs = now;
                    from.LastExchangeAtMs = now;
                    bool changed = _waiter.AcceptHall(patch, now);
                    if (changed && asLeader) OfferWaiterFrameLocked(msg, from);
                    if (!changed) break;
                }
                HallPatchReceived?.Invoke(patch);
                _changes.Fire();
                break;
            }
            case "stoplist.patch":
            {
                LanWaiterFrames.StoplistPatch? patch = LanWaiterFrames.StoplistPatch.FromJson(msg);
                if (patch is null) return;
                if (asLeader)
                {
                    if (from.Level is not (LanAdmission.FullLevel or LanAdmission.BridgeLevel)) return;
                    if (!from.IsBridge && patch.Origin != from.NodeId) return;
                }
                lock (_lock)
                {
                    _lastExchangeAtMs = now;
                    from.LastExchangeAtMs = now;
                    bool changed = _waiter.AcceptStoplist(patch, now);
                    if (changed && asLeader) OfferWaiterFrameLocked(msg, from);
                    if (!changed) break;
                }
                StoplistPatchReceived?.Invoke(patch);
                _changes.Fire();
                break;
            }
            case "waiter.presence":
            {
                LanWaiterFrames.WaiterPresence? presence = LanWaiterFrames.WaiterPresence.FromJson(msg);
                if (presence is null) return;
                if (asLeader)
                {
                    // Presence is accepted only when it describes the sending peer and its grant
                    // subject. Relayed copies keep the original frame.
                    if (from.Level is not LanAdmission.FullLevel) return;
                    // Присутствие — только о самом пире и с субъектом из его гранта
                    if (presence.Origin != from.NodeId) return;
                    if (from.Claims is not { } cl2 || cl2.Sub != presence.Sub) return;
                }
                lock (_lock)
                {
                    _lastExchangeAtMs = now;
                    from.LastExchangeAtMs = now;
                    bool changed = _waiter.AcceptPresence(presence, now);
                    if (changed && asLeader) OfferWaiterFrameLocked(msg, from);
                    if (!changed) break;
                }
                WaiterPresenceReceived?.Invoke(presence with { TtlSec = presence.ClampedTtlSec });
                _changes.Fire();
                break;
            }
            case "chat.msg":
            {
                LanWaiterFrames.ChatMsg? chat = LanWaiterFrames.ChatMsg.FromJson(msg);
                if (chat is null) return;
                bool changed;
                lock (_lock)
                {
                    _lastExchangeAtMs = now;
                    from.LastExchangeAtMs = now;
                    // The leader routes a follower's chat itself. The frame is relayed to the
                    // chosen followers even if the leader cannot read the channel.
                    if (asLeader)
                    {
                        if (chat.Origin != from.NodeId) return;
                        LanWaiterFrames.ChatPeer senderPeer = ChatPeerOf(from);
                        LanWaiterFrames.ChatRouteDecision route = LanWaiterFrames.RouteChat(
                            _locationId, senderPeer, chat.Loc, chat.ChannelId, chat.AuthorSub,
                            _followers.Values.Select(ChatPeerOf));
                        if (!route.Admitted) return;
                        changed = _waiter.AcceptChat(chat, now);
                        if (changed)
                        {
                            HashSet<string> deliverTo = route.DeliverTo
                                .ToHashSet(StringComparer.Ordinal);
                            foreach (LanPeer f in _followers.Values)
                                if (deliverTo.Contains(f.NodeId))
                                    f.Offer(msg);
                        }
                        // Своим подписчикам — только каналы, которые видит сам лидер
                        if (changed && !CanSelfSeeChatLocked(chat))
                        {
                            // The message stays cached and relayed, but local subscribers get no
                            // event for a channel this node cannot see.
                            changed = false;
                        }
                    }
                    else
                    {
                        // A follower drops chats for channels it cannot see before they reach the
                        // cache.
                        if (!CanSelfSeeChatLocked(chat)) return;
                        changed = _waiter.AcceptChat(chat, now);
                    }
                }
                if (!changed) return;
                ChatMsgReceived?.Invoke(chat);
                _changes.Fire();
                break;
            }
            case "reservation.snap":
            {
                LanWaiterFrames.ReservationSnap? snap = LanWaiterFrames.ReservationSnap.FromJson(msg);
                if (snap is null) return;
                if (asLeader)
                {
                    if (from.Level is not (LanAdmission.FullLevel or LanAdmission.BridgeLevel)) return;
                    if (!from.IsBridge && snap.Origin != from.NodeId) return;
                }
                // The relay carries the re-serialised snapshot, not the received frame, so only
                // fields known to ReservationSnap are forwarded.
                JsonObject bodyObj = snap.ToJson();
                lock (_lock)
                {
                    _lastExchangeAtMs = now;
                    from.LastExchangeAtMs = now;
                    bool changed = _waiter.AcceptReservationSnap(snap, now);
                    if (changed && asLeader)
                        OfferWaiterFrameLocked(bodyObj, from);
                    if (!changed) break;
                }
                ReservationSnapReceived?.Invoke(snap);
                _changes.Fire();
                break;
            }
            case "ticket.delta":
            {
                LanWaiterFrames.TicketDelta? delta = LanWaiterFrames.TicketDelta.FromJson(msg);
                if (delta is null) return;
                if (asLeader)
                {
                    // Только от полного пира и только о себе
                    if (from.Level is not LanAdmission.FullLevel) return;
                    if (delta.Origin != from.NodeId) return;
                }
                // The payload is stripped to its public body before caching and relaying, even if
                // the sender included PII.
                LanWaiterFrames.TicketDelta sanitizedDelta = delta.Payload is null
                    ? delta : delta with { Payload = LanPii.SplitOrder(delta.Payload!).PublicBody };
                JsonObject body = sanitizedDelta.ToJson();
                lock (_lock)
                {
                    _lastExchangeAtMs = now;
                    from.LastExchangeAtMs = now;
                    bool changed = _waiter.AcceptTicketDelta(sanitizedDelta);
                    if (changed && asLeader)
                        OfferWaiterFrameLocked(body, from);
                    if (!changed) break;
                }
                TicketDeltaReceived?.Invoke(sanitizedDelta);
                _changes.Fire();
                break;
            }
            case "pii.share":
            {
                LanWaiterFrames.PiiShare? ps = LanWaiterFrames.PiiShare.FromJson(msg);
                if (ps is null) return;
                // The sender must hold the right to send this kind. A leader also requires that
                // the share is the sender's own, unless the sender is a bridge.
                if (!LanPii.CanSendPii(PeerAccessOf(from), ps.Kind)) return;
                // Лидер принимает PII только от её источника или от моста
                if (asLeader && !from.IsBridge && ps.Origin != from.NodeId) return;
                bool keptPii = false;
                lock (_lock)
                {
                    _lastExchangeAtMs = now;
                    from.LastExchangeAtMs = now;
                    var selfPeer = SelfPeerAccess();
                    // Storing and relaying are decided separately: a leader may forward a share it
                    // cannot keep. The event fires only when the store kept it.
                    if (LanPii.CanReceivePii(selfPeer, ps.Kind, null, ps.To))
                        keptPii = _pii.Put(ps.Kind, ps.EntityId, ps.Op, ps.Stamp, ps.Data, now);
                    // Лидер пересылает PII тем последователям, что вправе её получить
                    if (asLeader && LanPii.CanLeaderAcceptPiiHop(selfPeer, ps.Kind))
                        foreach (LanPeer f in _followers.Values)
                            if (!ReferenceEquals(f, from) &&
                                LanPii.CanReceivePii(PeerAccessOf(f), ps.Kind, ps.Origin, ps.To))
                                f.Offer(msg);
                }
                if (keptPii)
                {
                    PiiShareReceived?.Invoke(ps);
                    _changes.Fire();
                }
                break;
            }
        }
    }

    // Догон mesh-состояния для последователя после синхронизации
    private void SendFollowerWaiterCatchUp(LanPeer follower)
    {
        // Run after a follower's sync. The frames are built under the lock, and the offers happen
        // outside it.
        if (!LanWaiterFrames.CanSendWaiterFrame(follower.Ident?.Caps)) return;
        long now = _clock();
        List<JsonObject> frames;
        lock (_lock)
        {
            if (_role != LanRole.Leader) return;
            frames = [.. _waiter.CatchUpFramesFor(ChatPeerOf(follower), now)];
            // Stored PII is replayed only to followers with pii-share-v1 and the right for that
            // kind. Each share is addressed to the follower and keeps its original stamp.
            if (follower.Ident?.HasCap("pii-share-v1") ?? false)
            {
                LanPii.PeerAccess followerPeer = PeerAccessOf(follower);
                foreach (LanPiiStore.Record rec in _pii.All())
                {
                    if (LanPii.CanReceivePii(followerPeer, rec.Kind, null, null))
                    {
                        // The original stamp time, origin and sequence are kept so the receiving
                        // store can compare versions.
                        var cur = new LanWaiterFrames.PiiShare(
                            _locationId, rec.Kind, rec.EntityId, rec.OperationId,
                            follower.NodeId, rec.Stamp.At, rec.Stamp.Origin, rec.Stamp.Seq, rec.Data);
                        frames.Add(cur.ToJson());
                    }
                }
            }
        }
        foreach (JsonObject obj in frames)
            follower.Offer(obj);
    }

    // Догон своего mesh-состояния и своей PII для ведущего после синхронизации
    private void SendUpstreamWaiterCatchUp(LanPeer up)
    {
        // Sends a new leader this node's own waiter state and only the PII records this node
        // created. To is null, so the leader routes them.
        if (!LanWaiterFrames.CanSendWaiterFrame(up.Ident?.Caps)) return;
        long now = _clock();
        List<JsonObject> frames;
        lock (_lock)
        {
            OfflineGrant.Claims? mine = SelfClaims();
            frames = [.. _waiter.UpstreamCatchUpFrames(NodeId, mine?.Sub, now)];
            LanPii.PeerAccess selfP = SelfPeerAccess();
            LanPii.PeerAccess upP = PeerAccessOf(up);
            foreach (LanPiiStore.Record rec in _pii.All())
            {
                if (rec.Stamp.Origin == NodeId &&
                    LanPii.CanSendPii(selfP, rec.Kind) &&
                    LanPii.CanLeaderAcceptPiiHop(upP, rec.Kind))
                {
                    var cur = new LanWaiterFrames.PiiShare(
                        _locationId, rec.Kind, rec.EntityId, rec.OperationId,
                        null, rec.Stamp.At, rec.Stamp.Origin, rec.Stamp.Seq, rec.Data);
                    frames.Add(cur.ToJson());
                }
            }
        }
        foreach (JsonObject obj in frames)
            up.Offer(obj);
    }

    // Грант этого узла — первый найденный среди ключей
    private OfflineGrant.Claims? SelfClaims()
    {
        // Keys are ordered newest first, so the newest key's grant wins when several keys carry
        // one.
        foreach (ILanAuth a in _auths)
            if (a.Identity.MyClaims() is { } c)
                return c;
        return null;
    }

    // Доступ этого узла к PII: мост, полный (есть грант) или обслуживание
    private LanPii.PeerAccess SelfPeerAccess()
    {
        OfflineGrant.Claims? my = SelfClaims();
        // A bridge surface always counts as bridge. Otherwise holding a grant makes the level
        // full, and no grant means service.
        string level = _surface == "bridge" ? "bridge"
            : my is not null ? "full" : "service";
        return new LanPii.PeerAccess(NodeId, level, _surface, my?.Pii, _caps);
    }

    // Этот узел как участник чата: субъект и разделы из своего гранта
    private LanWaiterFrames.ChatPeer SelfChatPeer()
    {
        // Without a grant the subject is empty and the level is service, so RouteChat and
        // CanSelfSeeChatLocked refuse this node.
        OfflineGrant.Claims? my = SelfClaims();
        return new LanWaiterFrames.ChatPeer(
            NodeId, my?.Sub ?? "", my is not null ? "full" : "service",
            my is not null ? [.. my.Sections.Keys] : [],
            _caps);
    }

    // Видит ли узел канал: общий канал локации или личный канал с его участием
    private bool CanSelfSeeChatLocked(LanWaiterFrames.ChatMsg chat)
    {
        // Only a full node with a chat right can read. The location channel and "general" are open
        // to every such node.
        LanWaiterFrames.ChatPeer self = SelfChatPeer();
        if (self.Level != "full" || !LanWaiterFrames.HasChatRight(self.Sections))
            return false;
        if (chat.ChannelId == $"loc:{_locationId}" || chat.ChannelId == "general")
            return true;
        if (chat.ChannelId.StartsWith("dm:", StringComparison.Ordinal))
        {
            // "dm:u1~u2" splits into u1 and u2, and a node whose subject is u2 can read it. Empty
            // parts are removed, so "dm:u1~~u2" still counts as two, while "dm:u1" has one part
            // and is refused.
            string[] parts = chat.ChannelId[3..]
                .Split('~', StringSplitOptions.RemoveEmptyEntries);
            return parts.Length == 2 && parts.Contains(self.Sub, StringComparer.Ordinal);
        }
        return false;
    }

    // Уровень пира строкой для проверок PII и маршрутизации чата
    private static string LevelWire(LanAdmission level, bool isBridge) =>
        isBridge || level is LanAdmission.BridgeLevel ? "bridge" : level switch
    {
        LanAdmission.FullLevel => "full",
        LanAdmission.KitchenLevel => "kitchen",
        LanAdmission.ServiceLevel => "service",
        _ => "rejected",
    };

    // Терминальный статус заказа или брони снимает её PII
    private void ErasePiiIfTerminal(LanEntry e)
    {
        // Only entries whose type and route map to an order or reservation domain are checked.
        // Payloads that cannot be parsed and entities without an id are skipped.
        string? domain = LanPii.DomainFor(e.Type, e.Route);
        if (domain is null)
            return;
        JsonObject? data = LanJson.Parse(e.PayloadJson);
        if (data is null)
            return;
        string? id = LanPii.EntityIdOf(domain, e.Entity, e.Route, data);
        if (id is null || id.Length == 0)
            return;
        string? state = JsonText.Str(data, "status");
        // The status is handed to the PII store, which decides whether it ends retention. For
        // orders, the pending-shipment flag is passed along.
        if (domain == "order")
        {
            _pii.OnOrderStatus(id, state, LanJson.LanBool(data, "shipmentPending") == true);
        }
        else if (domain == "reservation")
        {
            _pii.OnReservationStatus(id, state);
        }
    }

    /// <summary>
    /// Translates a peer into the access record used by the PII rules. The level string comes from
    /// LevelWire, and surface, PII sections and caps come from its ident and grant.
    /// </summary>
    private static LanPii.PeerAccess PeerAccessOf(LanPeer p) => new
    (
        p.NodeId, LevelWire(p.Level, p.IsBridge),
        p.Ident?.Surface ?? "",
        p.Claims?.Pii, p.Ident?.Caps
    );

    /// <summary>
    /// A peer without a grant has an empty subject and no sections.
    /// </summary>
    private static LanWaiterFrames.ChatPeer ChatPeerOf(LanPeer p) => new
    (
        p.NodeId, p.Claims?.Sub ?? "", LevelWire(p.Level, p.IsBridge),
        p.Claims is { } c ? [.. c.Sections.Keys] : [],
        p.Ident?.Caps
    );

    // Пиру без waiter-mesh-v1 редактированные записи не отдаются
    private static List<(long?, LanEntry)> FilterDeltaForPeer(
        LanPeer peer, IEnumerable<(long?, LanEntry)> items) =>
        peer.Ident?.Caps?.Contains("waiter-mesh-v1") == true
            ? [.. items]
            : [.. items.Where(x => !x.Item2.Redacted)];

    // Рассылка изменений синхронизированным последователям;
    // пиру без waiter-mesh-v1 — без редактированных записей
    private void BroadcastLocked(IReadOnlyList<LanEntry> changed)
    {
        var items = new List<(long?, LanEntry)>();
        foreach (LanEntry e in changed)
            if (_log.LseqFor(e.OperationId) is { } lseq)
                items.Add((lseq, e));
        if (items.Count == 0) return;
        // Followers in sync mode are skipped. They receive the same entries through the paged
        // sync, which reads the live log.
        List<LanPeer> syncing = _followers.Values.Where(f => !f.Syncing).ToList();
        if (syncing.Count == 0) return;

        // Frames are built once per group and the same frame objects are offered to each follower.
        // Peers with waiter-mesh-v1 get every entry, and the others only entries that are not
        // Redacted.
        List<LanPeer> seeing = syncing.Where(f => f.Ident?.Caps?.Contains("waiter-mesh-v1") == true).ToList();
        List<LanPeer> others = syncing.Where(f => f.Ident?.Caps?.Contains("waiter-mesh-v1") != true).ToList();
        if (seeing.Count > 0)
            foreach (LanOutFrame f in FramesLocked("delta", items))
                foreach (LanPeer fol in seeing)
                    fol.OfferFrame(f);

        if (others.Count > 0)
        {
            List<(long?, LanEntry)> redacted = items.Where(x => !x.Item2.Redacted).ToList();
            if (redacted.Count > 0)
                foreach (LanOutFrame f in FramesLocked("delta", redacted))
                    foreach (LanPeer fol in others)
                        fol.OfferFrame(f);
        }
    }

    // Позиция реплики: свой лог у лидера, лог ведущего у последователя
    internal (string? log, long seq) ReplicaCursor()
    {
        // A leader reports its own log id and lseq. A follower reports the leader's log id and the
        // highest lseq it applied.
        lock (_lock)
            return _role == LanRole.Leader
                ? (_log.LogId, _log.Lseq)
                : (_followLogId, _followLseq);
    }

    internal List<LanPeer> PeersSnapshot()
    {
        lock (_lock)
            return AllPeersLocked();
    }

    // Постраничная выдача пиру: чтение и постановка страницы — под локом,
    // ожидание освобождения очереди — вне его. Если очередь не принимает
    // даже одну запись или пир не читает — выдача прекращается
    private async Task<bool> OfferPagesAsync(
        LanPeer p, Func<int, PageStep?> read, bool closeOnStall)
    {
        // Page size starts at 256 and is halved when the queue is empty but still refuses a page.
        // After an accepted page it doubles back, never above 256. For example, a refused 256
        // gives 128; if 128 is accepted, the next page is 256 again.
        int size = 256;
        while (true)
        {
            long roomBytes;
            lock (_lock)
            {
                // The read callback runs under _lock and returns null when the source ended or
                // vanished. That stops the paging with false.
                if (read(size) is not { } step)
                    return false;
                switch (p.TryOfferAll(step.Frames))
                {
                    case LanOfferResult.Accepted:
                        step.Sent?.Invoke();
                        if (step.Last)
                            return true;
                        // After each accepted page, the loop waits until the queue drops below
                        // SyncBacklogBytes (2 MiB) before reading the next one.
                        size = Math.Min(256, size * 2);
                        roomBytes = SyncBacklogBytes;
                        break;
                    case LanOfferResult.Closed:
                        return false;
                    default:
                        // An empty queue that refuses a page means the page is too large for the
                        // limits.
                        if (p.PendingFrames == 0)
                        {
                            // Even a one-item page does not fit, so the peer is closed rather than
                            // skipping that entry.
                            if (size == 1)
                            {
                                p.Close();
                                return false;
                            }
                            size = Math.Max(1, size / 2);
                            continue;
                        }
                        // The queue is busy. If more than 2 MiB is pending, the loop waits until
                        // it drops below that; otherwise it waits until the queue is empty before
                        // retrying the same cursor.
                        roomBytes = p.Pending > SyncBacklogBytes ? SyncBacklogBytes : 0;
                        break;
                }
            }
            // Waits outside the lock. A peer that does not drain within DeadMs ends the paging as
            // stalled.
            if (!await p.WaitBelowAsync(roomBytes, _timing.DeadMs).ConfigureAwait(false))
                break;
        }
        // Serving a sync closes a stalled follower. Pushes to the leader do not close the link and
        // simply stop.
        if (closeOnStall) p.Close();
        return false;
    }

    private async Task ServeSyncAsync(LanPeer p, JsonObject msg)
    {
        string logId;
        long after;
        // До конца выдачи пир в режиме синхронизации и рассылку не получает
        lock (_lock)
        {
            // Runs only while leading. A missing or different log id in the request means the
            // follower gets the log from lseq 0 and a full state flag.
            if (_role != LanRole.Leader) return;
            logId = _log.LogId;
            bool newLog = JsonText.Str(msg, "logId") != logId;
            after = newLog ? 0 : LanJson.LanLong(msg, "lseq") ?? 0;
            // Syncing keeps BroadcastLocked from queuing live deltas in between the pages, so the
            // follower sees the log in lseq order.
            p.Syncing = true;
            p.Offer(new JsonObject { ["t"] = "state", ["logId"] = logId, ["lseq"] = _log.Lseq, ["full"] = newLog });
        }

        try
        {
            // Each read rechecks role and log id, because leadership can change between pages.
            if (await OfferPagesAsync(p, size =>
            {
                if (_role != LanRole.Leader || _log.LogId != logId)
                    return null;
                // TrySince returns null when entries after the cursor were pruned. Closing the
                // link makes the follower reconnect and ask for a full state.
                if (_log.TrySince(after, size) is not { } items)
                {
                    // Хвост уже срезан ретенцией — пир переподключится и возьмёт лог заново
                    p.Close();
                    return null;
                }
                List<(long?, LanEntry)> filtered = FilterDeltaForPeer(p, items.Select(x => ((long?)x.lseq, x.entry)));
                List<LanOutFrame> frames = filtered.Count > 0 ? FramesLocked("delta", filtered) : [];
                // Неполная страница — последняя: за ней кадр synced
                if (items.Count < size)
                {
                    // The synced frame goes in the same offer as the last page, so it is never
                    // queued ahead of the deltas it closes. For example, 512 entries at size 256
                    // give two full pages, then an empty page that carries only synced.
                    frames.Add(new LanOutFrame(LanJson.Write(new JsonObject
                    {
                        ["t"] = "synced", ["logId"] = _log.LogId, ["lseq"] = _log.Lseq
                    }), false));
                    // Sync mode ends only after the final page is queued, so later changes go out
                    // through the broadcast.
                    return new PageStep(frames, Last: true, Sent: () => p.Syncing = false);
                }
                // The cursor moves to the last lseq of this page, but only in Sent, so a refused
                // page is read again from the same place.
                long next = items[^1].lseq;
                return new PageStep(frames, Last: false, Sent: () => after = next);
            }, closeOnStall: true).ConfigureAwait(false))
                SendFollowerWaiterCatchUp(p);
        }
        finally
        {
            // Cleared on every exit, so a failed or stalled sync never leaves the follower
            // excluded from broadcasts.
            lock (_lock) p.Syncing = false;
        }
    }

    private async Task PushMissingAsync(LanPeer up, HashSet<string> received, string? bridge)
    {
        // Pages through this node's log by ord and pushes what the leader's full state lacked.
        // When the leader is a bridge, its id is passed to TryPage.
        long ord = 0;
        await OfferPagesAsync(up, size =>
        {
            if (_log.TryPage(ord, size, bridge) is not { } page)
                return null;
            List<LanEntry> entries = page.Where(x => !received.Contains(x.entry.OperationId))
                .Select(x => x.entry).ToList();
            // Every missing entry is marked unacked, even one the leader's caps keep from being
            // sent now.
            foreach (LanEntry e in entries)
                AddUnacked(e.OperationId);
            List<LanOutFrame> frames = FramesLocked("push",
                entries.Where(e => LanPii.CanPushToLeader(e, up.Ident?.Caps)).Select(e => ((long?)null, e)));
            // An empty page keeps the cursor, and since it is shorter than size it is also the
            // last page.
            long next = page.Count > 0 ? page[^1].ord : ord;
            return new PageStep(frames, Last: page.Count < size,
                Sent: () => ord = next);
        }, closeOnStall: false).ConfigureAwait(false);
    }

    private async Task PushUnackedAsync(LanPeer up)
    {
        // Works on a snapshot of the unacked ids taken under the lock. The callback reads the log
        // under the lock again, and ids no longer in the log are skipped.
        List<string> ops;
        lock (_lock)
            ops = [.. _unacked];
        int at = 0;
        await OfferPagesAsync(up, size =>
        {
            List<string> page = ops.Skip(at).Take(size).ToList();
            List<LanEntry> entries = page
                .Select(_log.Get).OfType<LanEntry>().Where(e => LanPii.CanPushToLeader(e, up.Ident?.Caps)).ToList();
            List<LanOutFrame> frames = FramesLocked("push", entries.Select(e => ((long?)null, e)));
            // The index advances by the ids read, not by the entries sent, so filtered or missing
            // ids are not retried in this pass.
            int next = at + page.Count;
            return new PageStep(frames, Last: next >= ops.Count,
                Sent: () => at = next);
        }, closeOnStall: false).ConfigureAwait(false);
    }

    // Мост-последователь готов принять лидерство: лидер уступает, если ранг это допускает
    private void OnYieldReady(LanPeer p, JsonObject msg)
    {
        LanPeer[] drop;
        lock (_lock)
        {
            // Only a leader answering a bridge follower with a known ident considers yielding.
            if (_role != LanRole.Leader || !p.IsBridge || p.Ident is not { } d) return;
            // The bridge counts as holding the log only if it reports exactly this node's log id
            // and lseq.
            bool logkeeper = JsonText.Str(msg, "logId") is { } yl && yl == _log.LogId &&
                LanJson.LanLong(msg, "lseq") == _log.Lseq;
            if (!LanRank.YieldToBridge(MyTier(), _caps, d.Surface, d.Tier,
                    logkeeper, LanJson.LanBool(msg, "diskOk") == true))
                return;
            _role = LanRole.Searching;
            _leaderId = null;
            _waitingFor = null;
            // The hint makes the next Tick look for the bridge's advert first, and every follower
            // is redirected to the same bridge.
            _redirectHint = (p.NodeId, _clock());
            _log.Follow();
            _followLogId = null;
            _followLseq = 0;
            drop = [.. _followers.Values];
            _followers.Clear();
        }
        foreach (LanPeer f in drop)
        {
            f.Offer(new JsonObject { ["t"] = "redirect", ["leader"] = p.NodeId });
            f.CloseAfterFlush();
        }
        Advertise();
        _changes.Fire();
    }

    // ── Боковой фид ────────────────────────────────────────────────────────

    // Кандидат бокового фида — лучший видимый мост с фидом, кроме своего ведущего
    private LanAdvert? PickSideLocked(List<LanAdvert> ads, long now)
    {
        // A side link is tried only when feed kinds are tracked, no link or attempt exists, the
        // feed does not come through the leader, and the retry time has passed.
        if (_feedKinds.Count == 0 || _side is not null || _sideConnecting ||
            _feedViaUpstream || now < _sideRetryAt) return null;
        if (_role is not (LanRole.Searching or LanRole.Follower)) return null;
        if (_connecting) return null;
        // The chosen bridge must advertise a feed. The node's own leader is excluded, because a
        // feed from it would arrive through the upstream.
        return Best(ads.Where(a => a.Bridge && a.Feed &&
            !(_role == LanRole.Follower && a.NodeId == _leaderId)));
    }

    private async Task SideLinkAsync(LanAdvert ad)
    {
        // Client side of a feed-only link to a bridge. It sends an ident marked side and reads
        // only feed, document, gossip and ident frames.
        Timing t = _timing;
        LanPeer? side = null;
        bool established = false;
        try
        {
            ILanLink? link = (await LanAsync.Within(t.HandshakeMs, async () =>
            {
                try { return await _network.ConnectAsync(ad.Host, ad.Port).ConfigureAwait(false); }
                catch (Exception) { return null; }
            }, null, l => l?.Close()).ConfigureAwait(false)).Item2;
            if (link is null) return;

            ILanAuth? auth = AuthFor(ad);
            if (auth is null) { link.Close(); return; }
            LanHandshakeResult? handshake = (await LanAsync.Within(t.HandshakeMs,
                () => auth.ClientAsync(link, _rnd), link.Close, null).ConfigureAwait(false)).Item2;
            LanSecureLink? secure = handshake?.SecureLink;
            if (secure is null) { link.Close(); return; }

            JsonObject mine = MyIdent(auth, side: true);
            LanIdent? peer = (await LanAsync.Within(t.HandshakeMs, async () =>
            {
                try { await secure.SendAsync(mine).ConfigureAwait(false); }
                catch (IOException) { return null; }
                JsonObject? m = await secure.ReceiveAsync().ConfigureAwait(false);
                if (m is null) return null;
                LanIdent? ident = LanIdent.FromJson(m);
                return ident is null ? null : ident with { Cert = secure.Peer };
            }, secure.Close, null).ConfigureAwait(false)).Item2;

            LanAdmission? peerLevel = peer is null ? null : AdmitChecked(auth, peer);
            // The peer must be the advertised node, admitted, a bridge surface with feed-v1, and
            // in a bridge role for this key.
            if (peer is null || peer.NodeId != ad.NodeId || peerLevel is null || peerLevel is LanAdmission.Rejected || peer.Surface != "bridge" || !peer.HasCap("feed-v1") || !BridgeOf(auth, peer, peerLevel))
            { secure.Close(); return; }

            side = new LanPeer(peer.NodeId, secure, peer.Tier, peer, true, auth, peerLevel, _outLimits, null);
            lock (_lock)
            {
                // Another side link, a feed now coming through the leader, or a Stop makes this
                // link redundant, so it is closed without being stored.
                if (_role == LanRole.Stopped || _feedViaUpstream || _side is not null)
                {
                    secure.Close();
                    side = null;
                    return;
                }
                _side = side;
            }
            // Обмен ident сделан — подключение установлено
            established = true;
            _changes.Fire();

            side.StartWriter(t.PingMs);
            side.Offer(FeedSub());
            bool docs = DocsFrom(peer);
            if (docs) side.Offer(DocSub());
            if (auth.Gossip is { } sidegossip)
                side.Offer(sidegossip.Snapshot());

            while (true)
            {
                JsonObject? msg = (await LanAsync.Within(t.DeadMs,
                    secure.ReceiveAsync, secure.Close, null).ConfigureAwait(false)).Item2;
                if (msg is null) break;
                string? type = JsonText.Str(msg, "t");
                if (type is "feed" or "feed.same" or "feed.err")
                    OnFeedFrame(msg, peer.NodeId);
                else if (docs && LanOrderDocStore.IsFrame(type))
                    OnDocFrame(msg, peer.NodeId);
                else if (type == "gossip")
                    OnGossip(side, msg);
                else if (type == "ident" && !Recheck(side, msg))
                    break;
            }
        }
        finally
        {
            side?.Close();
            lock (_lock)
            {
                if (side is not null && ReferenceEquals(_side, side))
                    _side = null;
                _sideConnecting = false;
                // With the defaults, a side link that never got established is retried after 10 s,
                // and one that ran and ended after 1 s.
                _sideRetryAt = _clock() +
                    (established ? t.RetryMs : t.SuspectMs);
            }
            if (established)
                _changes.Fire();
        }
    }

    private void OnFeedFrame(JsonObject msg, string from)
    {
        bool changed;
        lock (_lock)
            changed = _feed.Accept(msg, _clock(), from);
        if (changed)
            _changes.Fire();
    }

    // Документы берутся, только если пир их умеет и мы следим за открытыми заказами
    private bool DocsFrom(LanIdent peer) => peer.HasCap("order-doc-v1") &&
        _feedKinds.Contains("orders-open");

    private void OnDocFrame(JsonObject msg, string from)
    {
        bool changed;
        lock (_lock)
            changed = _docs.Accept(msg, _clock(), from);
        if (changed)
            _changes.Fire();
    }

    private JsonObject DocSub()
    {
        lock (_lock)
            return LanOrderDocStore.Sub(_docs.Have());
    }

    private JsonObject FeedSub()
    {
        var kinds = new JsonArray();
        foreach (string k in _feedKinds)
            kinds.Add(k);
        // Reports, per tracked kind, the id this node already holds, so the bridge can skip what
        // is current.
        var have = new JsonObject();
        lock (_lock)
            foreach (var (k, id) in _feed.Have())
                if (_feedKinds.Contains(k))
                    have[k] = id;
        return new JsonObject { ["t"] = "feed.sub", ["kinds"] = kinds, ["have"] = have };
    }

    private JsonObject MyIdent(ILanAuth auth, bool side = false)
    {
        lock (_lock)
        {
            // Side links never claim to hold the log. A leader also sends its log id so the other
            // side can compare it.
            bool logkeeper = !side && _role == LanRole.Leader;
            return new LanIdent(NodeId, _surface, MyTier(), _sinceMs, logkeeper, logkeeper ? _log.LogId : null, auth.Identity.Grant(), _caps, side, auth.Identity.Chain(), null).ToJson();
        }
    }

    /// <summary>
    /// Followers, then the upstream, then the side link: every live peer that gossip and rechecks
    /// have to reach.
    /// </summary>
    private List<LanPeer> AllPeersLocked()
    {
        var list = _followers.Values.ToList();
        if (_upstream is { } up)
            list.Add(up);
        if (_side is { } sp)
            list.Add(sp);
        return list;
    }

    // ── Gossip ─────────────────────────────────────────────────────────────

    // Изменившийся отпечаток gossip рассылается пирам того же ключа,
    // после чего допуск всех пиров перепроверяется
    private void SpreadGossip()
    {
        // Checks each key's gossip engine. The first fingerprint seen for a key is only recorded;
        // later changes send a snapshot to every peer on that key.
        bool changed = false;
        foreach (var auth in _auths)
        {
            if (auth.Gossip is not { } engine) continue;
            string fp = engine.Fingerprint();
            List<LanPeer> subs;
            lock (_lock)
            {
                bool had = _gossipFp.TryGetValue(auth, out string? prev);
                _gossipFp[auth] = fp;
                if (!had || prev == fp)
                    continue;
                subs = [.. AllPeersLocked().Where(p => p.Auth == auth)];
            }
            changed = true;
            JsonObject snapshot = engine.Snapshot();
            foreach (LanPeer f in subs)
                f.Offer(snapshot);
        }
        // After any change every peer's admission is checked again. A peer rejected here gets its
        // queued frames flushed before the link closes.
        if (!changed) return;
        List<LanPeer> peers;
        lock (_lock)
            peers = AllPeersLocked();
        foreach (LanPeer p in peers)
            Recheck(p, null);
        _changes.Fire();
    }

    private void OnGossip(LanPeer p, JsonObject msg)
    {
        // An accepted gossip frame may change admission rules. All peers are rechecked, and
        // SpreadGossip then forwards the new state if the fingerprint changed.
        ILanGossip? engine = p.Auth?.Gossip;
        if (engine is null || !engine.Accept(p.NodeId, msg)) return;
        List<LanPeer> peers;
        lock (_lock)
            peers = AllPeersLocked();
        foreach (LanPeer pr in peers)
            Recheck(pr, null);
        SpreadGossip();
        _changes.Fire();
    }

    // Пересчёт допуска пира по новому ident (или по прежнему, если msg нет);
    // без допуска связь рвётся
    private bool Recheck(LanPeer p, JsonObject? msg)
    {
        // A peer without a key is never rechecked. With no message the stored ident is reused; a
        // new ident must keep the node id and takes the certificate from the link.
        ILanAuth? auth = p.Auth;
        if (auth is null) return true;
        LanIdent? ident = msg is null ? p.Ident : LanIdent.FromJson(msg) is { } idF && idF.NodeId == p.NodeId ? idF with { Cert = p.Link.Peer } : null;
        LanAdmission? level = ident is null ? null : AdmitChecked(auth, ident);
        if (ident is null || level is null || level is LanAdmission.Rejected)
        {
            // A rejection caused by gossip flushes the queue first. A rejection caused by a
            // received ident closes the link at once.
            if (msg is null)
                p.CloseAfterFlush();
            else
                p.Close();
            return false;
        }
        p.Ident = ident;
        p.Level = level;
        p.IsBridge = BridgeOf(auth, ident, level);
        p.Claims = auth.Identity.ClaimsOf(ident);
        if (msg is not null)
            _changes.Fire();
        return true;
    }

    // Ключ выбирается по версии в первом кадре; неизвестная версия — отказ
    private async Task<(ILanAuth? auth, LanHandshakeResult? hs)> ServerHandshakeAsync(ILanLink link)
    {
        (bool closed, JsonObject? first) = await LanHandshake.ReceiveHelloAsync(link).ConfigureAwait(false);
        if (closed || first is null)
        {
            link.Close();
            return (null, LanHandshake.Fail(closed ? "closed" : "protocol"));
        }
        // The key is chosen by the version in the hello. A missing version matches no key and gets
        // unsupported_version; version 1 without a v1 key gets unknown_key.
        int? v = LanJson.LanInt(first, "v");
        ILanAuth? auth = _auths.FirstOrDefault(a => a.Version == v);
        if (auth is null)
            return (null, await LanHandshake.DenyAsync(link, v == 1 ? "unknown_key" : "unsupported_version").ConfigureAwait(false));
        return (auth, await auth.ServerAsync(link, first, _rnd).ConfigureAwait(false));
    }

    // ── Кадры записей ──────────────────────────────────────────────────────

    internal static JsonObject Push(IEnumerable<LanEntry> list)
    {
        var array = new JsonArray();
        foreach (LanEntry e in list)
            array.Add(e.ToJson());
        return new JsonObject { ["t"] = "push", ["entries"] = array };
    }

    // Каждая запись — с номером в логе, по которому синхронизация идёт дальше
    internal static JsonObject Delta(IEnumerable<(long lseq, LanEntry entry)> items)
    {
        var array = new JsonArray();
        foreach ((long lseq, LanEntry entry) in items)
        {
            JsonObject j = entry.ToJson();
            // n carries the log sequence number, which the follower uses to advance its cursor.
            j["n"] = lseq;
            array.Add(j);
        }
        return new JsonObject { ["t"] = "delta", ["entries"] = array };
    }

    internal static IReadOnlyList<LanEntry> DecodeEntries(JsonObject msg)
    {
        JsonArray array = msg["entries"] as JsonArray ?? [];
        return array.OfType<JsonObject>().Select(LanEntry.FromJson)
            .OfType<LanEntry>().ToList();
    }

    /// <summary>
    /// Items that fail to parse are skipped, and a missing n becomes 0.
    /// </summary>
    internal static IReadOnlyList<(long lseq, LanEntry entry)> DecodeDelta(JsonObject msg)
    {
        var items = new List<(long, LanEntry)>();
        JsonArray array = msg["entries"] as JsonArray ?? [];
        foreach (JsonObject j in array.OfType<JsonObject>())
            if (LanEntry.FromJson(j) is { } e)
                items.Add((LanJson.LanLong(j, "n") ?? 0, e));
        return items;
    }

    private void Advertise()
    {
        lock (_lock)
        {
            // Nothing is advertised before an endpoint exists or after Stop.
            if (_endpoint is not { } ep || _role == LanRole.Stopped) return;
            bool logkeeper = _role == LanRole.Leader;
            // Carries both tags, the rank key and, while leading, the log id. The two false flags
            // keep this node out of bridge and feed selection by other nodes.
            _discovery.Advertise(new LanAdvert(NodeId, _advertTag, ep.Host, ep.Port, MyTier(), _sinceMs, logkeeper, logkeeper ? _log.LogId : null, false, false, _advertTag2));
        }
    }
}
