/*
 * Runs one LAN node of a location. Each tick it reads the discovery adverts, ranks them against
 * its own key, and then follows the strongest leader over one persistent link, waits, or becomes
 * leader with a fresh journal. A leader serves incoming links: it answers sync requests with paged
 * deltas, and it merges followers' pushes into its log before broadcasting them. A follower
 * consumes state, delta and synced frames, then pushes what the leader lacks. A separate side link
 * to a feed-carrying bridge fills the feed and order-doc stores, unless the leader link already
 * carries them. Shared fields change only under _lock, while sends, closes and Changed
 * notifications happen outside it.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Garvora.Core;

namespace Garvora.Sync;

/// <summary>
/// LAN-узел точки: ищет лидера, становится им или подчиняется ему и одновременно
/// обслуживает входящие соединения других узлов. Лидером становится самый сильный узел;
/// подчинённый держит постоянное соединение с лидером и получает через него журнал.
/// Сеть — <see cref="ILanNetwork"/> и <see cref="ILanDiscovery"/>, журнал — <see cref="LanLog"/>.
/// Общее состояние защищено <c>_lock</c>.
/// </summary>
public sealed class LanNode {
    /// <summary>
    /// Default byte budget of each peer's send queue. Timing copies it, and the constructor raises
    /// any smaller configured value to at least 64 KiB.
    /// </summary>
    internal const long OutboxBytes = 8_388_608;
    /// <summary>
    /// Default frame budget of each peer's send queue. The constructor raises any configured value
    /// below 16 to 16.
    /// </summary>
    internal const int OutboxFrames = 4096;
    /// <summary>
    /// Backlog threshold used while paging. After a page is accepted, or while a non-empty queue
    /// holds more than this, OfferPagesAsync passes it to WaitBelowAsync before queueing the next
    /// page.
    /// </summary>
    internal const long SyncBacklogBytes = 2_097_152;

    /// <summary>Времена реакции узла. Тесты масштабируют их целиком.</summary>
    public sealed record Timing {
        /// <summary>
        /// Period of the background loop started by StartAsync. Each pass calls Tick once and then
        /// sleeps this long.
        /// </summary>
        public long TickMs {get; init;} = 500;
        /// <summary>
        /// Counted from _startedAt. Until it elapses, a Searching node only follows an existing
        /// leader or a redirect target, and it never promotes itself.
        /// </summary>
        public long SettleMs {get; init;} = 2_500; // до окончательного выбора лидера
        /// <summary>
        /// How long a Searching node keeps waiting for a stronger candidate that has not yet
        /// advertised leadership. After that, the candidate is suspected for SuspectMs.
        /// </summary>
        public long LeaderWaitMs {get; init;} = 4_000;
        /// <summary>
        /// Suspicion span after a failed connect, handshake or admission. It is also the lifetime
        /// of a redirect hint and the side-link retry delay when the link never got established.
        /// </summary>
        public long SuspectMs {get; init;} = 10_000;
        /// <summary>
        /// Shorter suspicion span, used when the peer answered but was not leader, after an
        /// upstream link ends, and before a side link is retried after it had been established.
        /// </summary>
        public long RetryMs {get; init;} = 1_000;
        /// <summary>
        /// Interval handed to each peer's writer by StartWriter.
        /// </summary>
        public long PingMs {get; init;} = 3_000;
        /// <summary>
        /// Receive timeout on every established link: a silent peer is closed after this long. The
        /// same value bounds each queue-drain wait in OfferPagesAsync.
        /// </summary>
        public long DeadMs {get; init;} = 10_000;
        /// <summary>
        /// Upper bound for each connect, secure handshake and identity exchange step.
        /// </summary>
        public long HandshakeMs {get; init;} = 5_000;
        /// <summary>
        /// Settled entries older than now minus this, one day by default, are pruned from the log.
        /// </summary>
        public long KeepSettledMs {get; init;} = 86_400_000;
        /// <summary>
        /// Minimum gap between two prune passes in Tick.
        /// </summary>
        public long PruneEveryMs {get; init;} = 600_000;
        /// <summary>
        /// Maximum number of entries per frame, passed to LanFrames.Split.
        /// </summary>
        public int Batch {get; init;} = 200;
        /// <summary>
        /// Maximum bytes per frame. Entries that cannot fit are recorded in _oversized.
        /// </summary>
        public int BatchBytes {get; init;} = 1_048_576;
        /// <summary>
        /// Write-stall limit, floored at 1 ms, handed to the outbox limits.
        /// </summary>
        public long WriteStallMs {get; init;} = 10_000;
        public long OutboxBytes {get; init;} = LanNode.OutboxBytes; // очередь отправки
        /// <summary>
        /// Frame budget per peer queue.
        /// </summary>
        public int OutboxFrames {get; init;} = LanNode.OutboxFrames;

        /// <summary>
        /// Scales the nine timing fields by k but leaves KeepSettledMs, PruneEveryMs, batch and
        /// outbox sizes as they are. With k = 0.01, TickMs 500 becomes 5 and SettleMs 2500 becomes
        /// 25. With k = 0.0001, TickMs gives 0.05, which truncates to 0 and is lifted to 1.
        /// </summary>
        public static Timing Scaled(double k) {
            // 1 мс вместо 0: нулевой интервал — это не «часто», а отсутствие паузы
            long S(long v) => Math.Max(1, (long)(v * k));
            // Starts from the defaults, so a scaled Timing ignores any other customisation.
            var b = new Timing();
            return b with {
                TickMs = S(b.TickMs), SettleMs = S(b.SettleMs),
                LeaderWaitMs = S(b.LeaderWaitMs), SuspectMs = S(b.SuspectMs),
                RetryMs = S(b.RetryMs), PingMs = S(b.PingMs), DeadMs = S(b.DeadMs),
                HandshakeMs = S(b.HandshakeMs), WriteStallMs = S(b.WriteStallMs),
            };
        }
    }

    /// <summary>
    /// One page produced for OfferPagesAsync: its frames, whether it ends the sequence, and a
    /// callback that runs only once the whole page was accepted by the queue. That callback is
    /// where the caller advances its cursor.
    /// </summary>
    private readonly record struct PageStep(List<LanOutFrame> Frames, bool Last, Action? Sent);

    /// <summary>
    /// Used in the rank tier, in the identity sent to peers and in the advert.
    /// </summary>
    private readonly string _surface;
    // Контуры, от нового к старому. Тег объявления — тег первой версии, чтобы её узлы нас слышали
    private readonly IReadOnlyList<ILanAuth> _auths;
    /// <summary>
    /// Identical across all auths, which the constructor enforces. Accepts filters entries by it.
    /// </summary>
    private readonly string _locationId;
    /// <summary>
    /// Primary advert tag. It is the version-1 auth's tag when one exists, otherwise the newest
    /// auth's tag.
    /// </summary>
    private readonly string _advertTag;
    /// <summary>
    /// First tag that differs from _advertTag. It is null when every auth shares one tag or there
    /// is a single auth.
    /// </summary>
    private readonly string _advertTag2;
    private readonly ILanNetwork _network;
    private readonly ILanDiscovery _discovery;
    private readonly LanLog _log;
    /// <summary>
    /// Guards every mutable field below as well as the log. Network I/O and event firing are done
    /// after releasing it.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Millisecond clock. It defaults to Unix time in UTC, and tests can inject their own.
    /// </summary>
    private readonly Func<long> _clock;
    private readonly Timing _timing;
    /// <summary>
    /// Read on every MyTier call, so the node's tier can change between ticks.
    /// </summary>
    private readonly Func<bool> _charging;
    /// <summary>
    /// Lowers the tier through LanRank.Tier and makes a leader abdicate once a follower has a tier
    /// above -1.
    /// </summary>
    private readonly bool _passive;
    private readonly ILanRandom _rnd;
    private readonly Func<string> _logIdFactory;
    private readonly IReadOnlyList<string> _caps;
    /// <summary>
    /// Holds feed snapshots received over the side link or the leader link.
    /// </summary>
    private readonly LanFeedAssembler _feed = new();
    private readonly LanOrderDocStore _docs = new();
    private readonly IReadOnlyList<string> _feedKinds;
    /// <summary>
    /// Last gossip fingerprint seen per auth. SpreadGossip compares against it to detect a change.
    /// </summary>
    private readonly Dictionary<ILanAuth, string> _gossipFp = new();
    private readonly LanChanges _changes = new();
    /// <summary>
    /// Node id mapped to the time at which its suspicion expires. Suspected nodes are skipped when
    /// choosing a leader, and Tick removes them once expiry ≤ now.
    /// </summary>
    private readonly Dictionary<string, long> _suspects = new(StringComparer.Ordinal);
    /// <summary>
    /// Ids of local entries the leader has not yet confirmed. A delta removes an id once the
    /// leader's state ranks at least as high as ours, and becoming leader clears the set.
    /// </summary>
    private readonly HashSet<string> _unacked = new(StringComparer.Ordinal);
    /// <summary>
    /// Ids of entries that did not fit any frame during splitting. Status reports only their count.
    /// </summary>
    private readonly HashSet<string> _oversized = new(StringComparer.Ordinal);
    private readonly LanOutboxLimits _outLimits;
    /// <summary>
    /// Stopped until StartAsync, and again after Stop or a failed listen.
    /// </summary>
    private LanRole _role = LanRole.Stopped;
    private string? _leaderId;
    private LanEndpoint? _endpoint;
    private long _startedAt;
    /// <summary>
    /// Start time sent in idents and adverts. It is the second component of the rank key.
    /// </summary>
    private long _sinceMs;
    /// <summary>
    /// True while a FollowLeaderAsync task runs. It blocks a second leader pick and any new side
    /// link.
    /// </summary>
    private bool _connecting;
    private long _lastPrune;
    /// <summary>
    /// Strongest non-leader candidate and when we started waiting for it. It is reset whenever the
    /// candidate changes.
    /// </summary>
    private (string Id, long At)? _waitingFor;
    // Узел, на который нас перенаправили: к нему идём, даже если он ещё не объявил себя лидером
    private (string Node, long At)? _redirectHint;
    /// <summary>
    /// Ids of our own entries that came back through a bridge leader with identical envelope bytes.
    /// </summary>
    private readonly HashSet<string> _bridgeHeld = new(StringComparer.Ordinal);
    /// <summary>
    /// Follower links keyed by node id. The set is filled only while this node is leader and
    /// emptied on every role change away from Leader.
    /// </summary>
    private readonly Dictionary<string, LanPeer> _followers = new(StringComparer.Ordinal);
    private CancellationTokenSource? _cts;
    /// <summary>
    /// True while the leader link itself carries feed and doc frames. In that case no side link is
    /// opened.
    /// </summary>
    private bool _feedViaUpstream;
    /// <summary>
    /// Leader node id that supplies the feed when _feedViaUpstream is set. Status reports it as
    /// FeedNode.
    /// </summary>
    private string? _feedUpstreamNode;
    /// <summary>
    /// Side link currently open for the feed, if any.
    /// </summary>
    private LanPeer? _side;
    /// <summary>
    /// Set by Tick when it launches SideLinkAsync and cleared in that method's finally, so only one
    /// side attempt runs at a time.
    /// </summary>
    private bool _sideConnecting;
    /// <summary>
    /// Clock time before which PickSideLocked does not try another side link.
    /// </summary>
    private long _sideRetryAt;
    /// <summary>
    /// Current link to the leader. Cleanup code compares it by reference to tell whether a closing
    /// link is still the active one.
    /// </summary>
    private LanPeer? _upstream;
    private string? _followLogId; // журнал лидера, за которым идём
    /// <summary>
    /// Reset to 0 when the leader announces a full state, and taken as the starting point of the
    /// next sync request.
    /// </summary>
    private long _followLseq; // последняя полученная запись этого журнала

    /// <summary>
    /// Wraps a single key ring and identity into a version-1 auth and delegates to the main
    /// constructor.
    /// </summary>
    public LanNode(
        string nodeId,
        string surface,
        LanKeyRing ring,
        ILanNetwork network,
        ILanDiscovery discovery,
        LanLog log,
        ILanIdentity identity,
        Func<long>? clock = null,
        Timing? timing = null,
        Func<bool>? charging = null,
        bool passive = false,
        ILanRandom? rnd = null,
        Func<string>? logIdFactory = null,
        IReadOnlyList<string>? caps = null,
        IReadOnlyList<string>? feedKinds = null)
        : this(nodeId, surface, new[] { (ILanAuth)new LanAuthV1(ring, identity) },
            network, discovery, log, clock, timing, charging, passive, rnd,
            logIdFactory, caps, feedKinds) {
    }

    /// <summary>
    /// Main constructor. It validates the auth set, derives the advert tags and fills in defaults
    /// for every optional dependency. No I/O happens until StartAsync.
    /// </summary>
    public LanNode(
        string nodeId,
        string surface,
        IReadOnlyList<ILanAuth> auths,
        ILanNetwork network,
        ILanDiscovery discovery,
        LanLog log,
        Func<long>? clock = null,
        Timing? timing = null,
        Func<bool>? charging = null,
        bool passive = false,
        ILanRandom? rnd = null,
        Func<string>? logIdFactory = null,
        IReadOnlyList<string>? caps = null,
        IReadOnlyList<string>? feedKinds = null) {
        // A node needs at least one auth, otherwise _auths[0] below would fail.
        if (auths.Count == 0) throw new ArgumentException("lan node without auth", nameof(auths));
        // все контуры одной точки: иначе узел оказался бы сразу в двух сетях
        if (auths.Select(a => a.LocationId).Distinct(StringComparer.Ordinal).Count() != 1)
            throw new ArgumentException("lan auths of different locations", nameof(auths));
        NodeId = nodeId;
        _surface = surface;
        _auths = auths.OrderByDescending(a => a.Version).ToList(); // новый контур — первым
        _locationId = _auths[0].LocationId;
        // With auths v2 (tag B) and v1 (tag A), _advertTag is A and _advertTag2 is B. With only
        // v2, _advertTag is B and _advertTag2 is null.
        _advertTag = (_auths.FirstOrDefault(a => a.Version == 1) ?? _auths[0]).Tag;
        // второй тег — первый тег, отличный от основного
        _advertTag2 = _auths.Select(a => a.Tag).FirstOrDefault(t => t != _advertTag);
        _network = network;
        _discovery = discovery;
        _log = log;
        _clock = clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        _timing = timing ?? new Timing();
        _charging = charging ?? (() => false);
        _passive = passive;
        _rnd = rnd ?? SystemLanRandom.Instance;
        _logIdFactory = logIdFactory ?? (() => Uuid7.Generate());
        _caps = caps ?? LanCaps.Default;
        _feedKinds = feedKinds ?? Array.Empty<string>();
        // Floors keep tiny configurations workable. With OutboxBytes = 1000, the byte budget
        // becomes 65,536 and the third limit becomes 16,384. With the 8 MiB default, the third
        // limit is 2 MiB.
        _outLimits = new LanOutboxLimits(
            Math.Max(65_536, _timing.OutboxBytes),
            Math.Max(16, _timing.OutboxFrames),
            Math.Max(16_384, _timing.OutboxBytes / 4),
            Math.Max(1, _timing.WriteStallMs));
    }

    public string NodeId { get; }

    /// <summary>Поток уведомлений об изменениях узла.</summary>
    public IAsyncEnumerable<bool> Updates(CancellationToken ct = default)
        => _changes.Stream(ct);

    /// <summary>Событие изменения состояния узла или его журнала.</summary>
    public event Action Changed {
        add => _changes.Changed += value;
        remove => _changes.Changed -= value;
    }

    /// <summary>Срез состояния узла.</summary>
    public LanStatus Status() {
        // The lock gives one consistent snapshot. A leader reports its followers sorted ordinally
        // and a follower reports only its leader. LogId is the own journal id for a leader and the
        // followed journal id otherwise.
        lock (_lock) {
            return new LanStatus {
                Role = _role,
                NodeId = NodeId,
                LeaderId = _leaderId,
                Peers = _role switch {
                    LanRole.Leader => _followers.Keys.Order(StringComparer.Ordinal).ToList(),
                    LanRole.Follower when _leaderId is not null => new List<string> { _leaderId },
                    _ => new List<string>(),
                },
                LogId = _role == LanRole.Leader ? _log.LogId : _followLogId,
                Entries = _log.Count,
                OpenEntries = _log.OpenCount,
                FeedNode = _feedViaUpstream ? _feedUpstreamNode : _side?.NodeId,
                StorageError = _log.StorageError,
                Oversized = _oversized.Count,
            };
        }
    }

    /// <summary>Все записи журнала.</summary>
    public IReadOnlyList<LanEntry> Entries() { lock (_lock) return _log.All(); }

    /// <summary>Запись <paramref name="operationId" /> целиком.</summary>
    public LanEntry? Entry(string operationId) { lock (_lock) return _log.Get(operationId); }

    /// <summary>Состояние записи <paramref name="operationId" />.</summary>
    public LanEntryState? StateOf(string operationId) { lock (_lock) return _log.StateOf(operationId); }

    /// <summary>Id открытых записей узла <paramref name="origin" />.</summary>
    public IReadOnlyList<string> OpenOwnIds(string origin) { lock (_lock) return _log.OpenOwnIds(origin); }

    /// <summary>Id применённых записей узла <paramref name="origin" />.</summary>
    public IReadOnlyList<string> AppliedOwnIds(string origin) { lock (_lock) return _log.AppliedIds(origin); }

    /// <summary>Окно открытых записей относительно <paramref name="selfOrigin" />.</summary>
    public IReadOnlyList<LanEntry> OverlayEntries(string selfOrigin, long sinceMs, int limit) {
        // Delegates to the log under the lock, so the window cannot interleave with a sync or a
        // push.
        lock (_lock) return _log.OpenWindow(selfOrigin, sinceMs, limit); }

    /// <summary>Страница открытых записей других узлов.</summary>
    public IReadOnlyList<(long Lseq, LanEntry Entry)> OpenOthersPage(string selfOrigin, long afterCreated, long afterOrd, int limit) {
        // Keyset paging over other nodes' open entries, where the cursor is the (created, ord)
        // pair of the last row returned.
        lock (_lock) return _log.OpenOthersPage(selfOrigin, afterCreated, afterOrd, limit); }

    /// <summary>Записи, удерживаемые мостом.</summary>
    public IReadOnlySet<string> BridgeHeld()
    {
        // Returns a fresh set, so callers cannot observe later additions or a Wipe through it.
        lock (_lock) return _bridgeHeld.ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>Снимок выборки данного вида.</summary>
    public LanFeedSnapshot Feed(string kind)
    {
        // Snapshot taken under the lock, so it is consistent with concurrent frame arrivals.
        lock (_lock) return _feed.Snapshot(kind);
    }

    /// <summary>Текущие документы заказов.</summary>
    public IReadOnlyDictionary<string, LanOrderDoc> OrderDocs()
    {
        lock (_lock) return _docs.Docs;
    }

    /// <summary>Ошибка выборки (<c>feed.err</c>) данного вида.</summary>
    public string? FeedError(string kind)
    {
        lock (_lock) return _feed.Error(kind);
    }

    /// <summary>
    /// Starting again while not Stopped is a no-op. Role, start times and cancellation token are
    /// set under the lock before the listen awaits, so a concurrent Stop can see and cancel them.
    /// </summary>
    public async Task StartAsync() {
        CancellationToken ct;
        lock (_lock) {
            if (_role != LanRole.Stopped) return;
            _role = LanRole.Searching;
            _startedAt = _clock();
            _sinceMs = _startedAt;
            _cts = new CancellationTokenSource();
            ct = _cts.Token;
        }
        LanEndpoint ep;
        // ServeAsync becomes the handler for every incoming link. If listening fails, the node
        // falls back to Stopped and notifies.
        try { ep = await _network.ListenAsync(ServeAsync).ConfigureAwait(false); } catch (Exception) {
            // не удалось слушать: узел остаётся остановленным
            lock (_lock) _role = LanRole.Stopped;
            _changes.Fire();
            return;
        }
        lock (_lock) {
            if (_role == LanRole.Stopped) return; // Stop пришёл, пока открывался порт
            _endpoint = ep;
        }
        // Advertises only after the endpoint is stored, because Advertise skips when no endpoint
        // is known.
        Advertise();
        _changes.Fire();
        var every = _timing.TickMs;
        // The background loop runs until the token from this start is cancelled by Stop. A later
        // restart creates its own token and loop.
        _ = Task.Run(async () => {
            while (!ct.IsCancellationRequested) {
                try { Tick(); } catch (Exception) {
                    // сбой одного тика не останавливает узел
                }
                await LanAsync.Sleep(every, ct).ConfigureAwait(false);
            }
        });
    }

    /// <summary>
    /// Role and fields are cleared under the lock first, so in-flight tasks that re-check _role see
    /// Stopped. The captured links are then closed outside it.
    /// </summary>
    public void Stop() {
        LanPeer? up;
        LanPeer? feedSide;
        LanPeer[] peers;
        CancellationTokenSource? cts;
        lock (_lock) {
            _role = LanRole.Stopped;
            cts = _cts; _cts = null;
            up = _upstream; _upstream = null;
            feedSide = _side; _side = null;
            _feedViaUpstream = false;
            peers = _followers.Values.ToArray();
            _followers.Clear();
            _leaderId = null;
            _endpoint = null;
            // Passing null withdraws this node's advert from discovery.
            _discovery.Advertise(null);
        }
        // Cancelling ends the tick loop started by StartAsync.
        cts?.Cancel();
        up?.Close();
        feedSide?.Close();
        foreach (var p in peers) p.Close();
        _network.Close();
        _changes.Fire();
    }

    /// <summary>Счётчик стираний журнала: растёт при каждом <see cref="Wipe"/>.</summary>
    internal int WipeGeneration { get; private set; }

    /// <summary>Закрыть хранилище журнала.</summary>
    public void CloseStore()
    {
        // Disposes the log under the lock, so no reader holds it mid-operation.
        lock (_lock)
            _log.Dispose();
    }

    /// <summary>Стереть журнал и всё, что узел получил по сети.</summary>
    public void Wipe() {
        // Bumps the generation and clears the log together with all network-derived stores. Role,
        // links and adverts are untouched.
        lock (_lock) {
            WipeGeneration++;
            _log.Clear();
            _unacked.Clear();
            _bridgeHeld.Clear();
            _feed.Clear();
            _docs.Clear();
        }
        _changes.Fire();
    }

    /// <summary>
    /// Same as PublishChecked, but the storage result is discarded.
    /// </summary>
    public void Publish(IEnumerable<LanEntry> list) {
        PublishChecked(list);
    }

    /// <summary>Опубликовать локальные записи. Лидер рассылает их подчинённым, подчинённый
    /// отправляет лидеру. false — записать в журнал не удалось.</summary>
    public bool PublishChecked(IEnumerable<LanEntry> list) {
        // Entries not accepted for this location and owner are dropped silently. A list with none
        // left counts as success.
        List<LanEntry> mine = list.Where(Accepts).ToList();
        if (mine.Count == 0) return true;
        IReadOnlyList<LanEntry> changed;
        lock (_lock) {
            // A storage failure returns false before anything is broadcast or queued.
            if (!_log.TryUpsertAll(mine, out changed)) return false;
            if (changed.Count == 0) return true; // идемпотентный повтор
            // A leader sends the changed entries with their lseq to followers that are not
            // syncing.
            if (_role == LanRole.Leader) BroadcastLocked(changed);
            else {
                // A follower keeps each changed id in _unacked until a leader delta confirms it,
                // and pushes the entries without lseq if a leader link exists.
                foreach (LanEntry e in changed) AddUnacked(e.OperationId);
                LanPeer? up = _upstream;
                // без лидера записи ждут в _unacked и уйдут после синхронизации
                if (up is not null) OfferEntriesLocked(up, "push", changed.Select(e => ((long?)null, e)));
            }
        }
        // Fires outside the lock so handlers can call back into the node.
        _changes.Fire();
        return true;
    }

    /// <summary>
    /// Location and owner check applied to published, pushed and received entries alike.
    /// </summary>
    private bool Accepts(LanEntry e) => e.AcceptedBy(_locationId, OwnerId);

    /// <summary>
    /// Owner of the newest auth, which all auths share through the location check.
    /// </summary>
    private string OwnerId => _auths[0].Identity.OwnerId;

    /// <summary>
    /// Newest auth owning either advert tag, so an advert matches if its primary or secondary tag
    /// is known.
    /// </summary>
    private ILanAuth? AuthFor(LanAdvert ad) => _auths.FirstOrDefault(a =>
        a.OwnsTag(ad.Tag) || (ad.Tag2 is not null && a.OwnsTag(ad.Tag2)));

    /// <summary>Принадлежит ли объявление сети этого узла.</summary>
    public bool OwnsAdvert(LanAdvert ad) => AuthFor(ad) is not null;

    /// <summary>Является ли участник мостом.</summary>
    private static bool BridgeOf(ILanAuth auth, LanIdent peer, LanAdmission level) =>
        level is LanAdmission.BridgeLevel || auth.Identity.IsBridge(peer);

    /// <summary>Уровень допуска участника с учётом его ранга.</summary>
    private static LanAdmission AdmitChecked(ILanAuth auth, LanIdent peer) {
        // Raw admission from the identity, then adjusted by LanRank.RankChecked using the peer's
        // surface and tier. The bridge flag is evaluated only for non-rejected peers.
        LanAdmission level = auth.Identity.Admit(peer);
        return LanRank.RankChecked(peer.Surface, peer.Tier, level,
            level is not LanAdmission.Rejected && BridgeOf(auth, peer, level));
    }

    /// <summary>Своя запись, пришедшая через мост с теми же байтами конверта.</summary>
    private bool HeldByBridgeLocked(LanEntry e)
    {
        // Only our own entries carried by a bridge qualify, and only when our stored envelope
        // bytes are identical. An entry missing from our log is not held.
        if (e.Origin == NodeId && LanNativeRpc.CarriedByBridge(e))
        {
            LanEntry? mine = _log.Get(e.OperationId);
            if (mine is not null) return LanNativeRpc.SameBytes(mine.EnvelopeJson, e.EnvelopeJson);
        }
        return false;
    }

    private void AddUnacked(string op) => _unacked.Add(op);

    /// <summary>Под <c>_lock</c>.</summary>
    private void OfferEntriesLocked(LanPeer to, string kind,
        IEnumerable<(long?, LanEntry)> items) {
        // Frames are queued in order. The first refusal stops the loop, so the remaining frames of
        // this call are not queued.
        foreach (LanOutFrame frame in FramesLocked(kind, items))
        {
            if (!to.OfferFrame(frame)) break; // очередь переполнена
        }
    }

    /// <summary>
    /// Splits into frames of at most Batch entries and BatchBytes bytes. Entries that fit no frame
    /// go to _oversized, and every frame is marked non-replaceable.
    /// </summary>
    private List<LanOutFrame> FramesLocked(string kind, IEnumerable<(long?, LanEntry)> items) {
        return LanFrames.Split(kind, items, _timing.Batch, _timing.BatchBytes,
                e => _oversized.Add(e.OperationId))
            .Select(frame => new LanOutFrame(frame, Replaceable: false))
            .ToList();
    }

    /// <summary>
    /// Decides everything under one lock pass and acts afterwards. It expires suspicions and stale
    /// hints, prunes on schedule, filters adverts to our network, runs the role-specific election,
    /// and picks a side link. Abdication, promotion and following are mutually exclusive because
    /// each comes from a different role branch.
    /// </summary>
    internal void Tick() {
        long now = _clock();
        LanAdvert? pick = null;
        bool stepDown = false;
        bool beLeader = false;
        bool abdicate = false;
        bool pruned = false;
        LanAdvert? sideAd = null;
        lock (_lock) {
            if (_role == LanRole.Stopped) return;
            // Suspicions whose expiry time has passed are lifted here, making those nodes eligible
            // again.
            foreach (var id in _suspects.Where(kv => kv.Value <= now).Select(kv => kv.Key).ToList())
                _suspects.Remove(id);
            // A redirect hint older than SuspectMs is dropped, so a target that never appears
            // stops being preferred.
            if (_redirectHint is (_, var hinted) && now - hinted > _timing.SuspectMs) _redirectHint = null;
            if (now - _lastPrune > _timing.PruneEveryMs) {
                _lastPrune = now;
                // Prune cutoff example: with the default one-day KeepSettledMs, settled entries
                // older than 24 hours go. Changed fires only if something was removed.
                pruned = _log.Prune(now - _timing.KeepSettledMs) > 0;
            }
            // Our own advert and adverts of other networks, which no auth owns, are ignored.
            List<LanAdvert> ads = _discovery.Adverts
                .Where(a => a.NodeId != NodeId && AuthFor(a) is not null).ToList();
            // While a follow attempt runs, no new election step is taken.
            if (!_connecting) {
                LanRank.Key me = MyKey();
                if (_role == LanRole.Leader) {
                    // A leader steps down only to another advertised leader that is not suspected
                    // and strictly outranks our key.
                    pick = Best(ads.Where(a => a.Leader && !_suspects.ContainsKey(a.NodeId)
                        && LanRank.Of(a) > me));
                    stepDown = pick is not null;
                    // пассивный лидер уступает, как только среди подчинённых есть не пассивный
                    if (pick is null && _passive && _followers.Values.Any(f => f.Tier > -1))
                        abdicate = true;
                } else if (_role == LanRole.Searching) {
                    // A searching node follows the best leader, or the node named in a redirect
                    // even if it does not yet claim leadership.
                    pick = Best(ads.Where(a => (a.Leader || _redirectHint?.Node == a.NodeId)
                        && !_suspects.ContainsKey(a.NodeId)));
                    if (pick is null && now - _startedAt >= _timing.SettleMs) {
                        LanAdvert? cand = Best(ads.Where(a => !_suspects.ContainsKey(a.NodeId)));
                        // Becomes leader if no candidate exists or our key outranks the best one.
                        // Example: the best candidate is stronger but not leader, so we note it;
                        // if it is still the best and still no leader after LeaderWaitMs, it is
                        // suspected for SuspectMs and drops out of the next tick's choice.
                        if (cand is null || me > LanRank.Of(cand)) beLeader = true;
                        else {
                            // лучший кандидат ещё не лидер: ждём его не дольше LeaderWaitMs, затем подозреваем
                            if (_waitingFor is (var cid, var seen) && cid == cand.NodeId) {
                                if (now - seen >= _timing.LeaderWaitMs) {
                                    _suspects[cand.NodeId] = now + _timing.SuspectMs;
                                    _waitingFor = null;
                                }
                            } else _waitingFor = (cand.NodeId, now);
                        }
                    }
                }
                // Set in the same lock pass that chose the target, so the next tick cannot launch
                // a second attempt. The follow task's finally clears it.
                if (pick is not null) _connecting = true;
            }
            // Второе соединение — за выборкой, отдельно от выбора лидера.
            sideAd = PickSideLocked(ads, now);
            if (sideAd is not null) _sideConnecting = true;
        }
        // Pruning changes the visible log, so listeners are notified.
        if (pruned) _changes.Fire();
        // Runs every tick, so auth gossip changes spread without waiting for a message.
        SpreadGossip();
        if (sideAd is not null) {
            var sideTarget = sideAd;
            // The side link runs on its own task, independent of the leader link.
            _ = Task.Run(async () => { try { await SideLinkAsync(sideTarget).ConfigureAwait(false); } catch (Exception) {
                    // сбой второго соединения; следующий тик попробует снова
                } });
        }
        // Abdication returns before any follow attempt. The next tick starts the search from
        // Searching.
        if (abdicate) { Abdicate(); return; }
        if (beLeader) { BecomeLeader(); return; }
        if (pick is not null) {
            LanAdvert target = pick;
            _ = Task.Run(async () => {
                try { await FollowLeaderAsync(target, stepDown).ConfigureAwait(false); }
                catch (Exception) { }
                finally { lock (_lock) _connecting = false; }
            });
        }
    }

    /// <summary>
    /// Keeps the highest-ranked advert. On equal rank the first one seen is kept, because the
    /// comparison is strict.
    /// </summary>
    private static LanAdvert? Best(IEnumerable<LanAdvert> ads) {
        LanAdvert? b = null;
        foreach (LanAdvert a in ads) if (b is null || LanRank.Of(a) > LanRank.Of(b)) b = a;
        return b;
    }

    /// <summary>
    /// Our rank key: tier, then start time, then node id. It is compared against adverts and the
    /// leader's ident.
    /// </summary>
    private LanRank.Key MyKey() => new(MyTier(), _sinceMs, NodeId);

    private int MyTier() => LanRank.Tier(_surface, _charging(), _passive);

    /// <summary>
    /// Tick decided outside the lock, so the role is rechecked. Only a Searching node is promoted,
    /// and it starts a journal with a fresh id.
    /// </summary>
    private void BecomeLeader() {
        lock (_lock) {
            if (_role != LanRole.Searching) return;
            _role = LanRole.Leader;
            _leaderId = NodeId;
            _waitingFor = null;
            // новый лидер начинает свой журнал
            _log.Lead(_logIdFactory());
            _unacked.Clear(); // свои записи уже в собственном журнале
        }
        Advertise();
        _changes.Fire();
    }

    /// <summary>Сложить лидерство: подчинённые получают <c>redirect</c>, узел снова ищет лидера.</summary>
    private void Abdicate() {
        LanPeer[] peers;
        lock (_lock) {
            // Recheck, since Tick decided outside the lock.
            if (_role != LanRole.Leader) return;
            _role = LanRole.Searching;
            _leaderId = null;
            _waitingFor = null;
            // The log and the follow cursor are reset, so the next sync sends no logId and the new
            // leader replies with a full baseline.
            _log.Follow();
            _followLogId = null;
            _followLseq = 0;
            peers = _followers.Values.ToArray();
            _followers.Clear();
        }
        foreach (LanPeer p in peers) {
            // This redirect names no leader, so former followers set no hint and simply search
            // again.
            p.Offer(new JsonObject { ["t"] = "redirect" });
            // Closing after flush lets the redirect reach the follower before the link drops.
            p.CloseAfterFlush();
        }
        // The new advert no longer claims leadership.
        Advertise();
        _changes.Fire();
    }

    private void Suspect(string id, long ms) {
        // Suspicion lasts from now for the given span and replaces any earlier expiry for that
        // node.
        lock (_lock) _suspects[id] = _clock() + ms;
    }

    /// <summary>Подключиться к лидеру и следовать за ним.
    /// <paramref name="stepDown" /> — текущий лидер уступает более сильному.</summary>
    private async Task FollowLeaderAsync(LanAdvert ad, bool stepDown) {
        // Connects to the advertised address, secures the link with the matching auth, and
        // exchanges identities within HandshakeMs per step. It then switches the role to Follower,
        // requests sync and reads frames until the link ends, a redirect arrives, or an ident
        // recheck fails.
        Timing t = _timing;
        // Connect errors turn into a null link, so every failure path below ends in a suspicion.
        ILanLink? link = (await LanAsync.Within(t.HandshakeMs, async () => {
            try { return await _network.ConnectAsync(ad.Host, ad.Port).ConfigureAwait(false); }
            catch (Exception) { return null as ILanLink; }
        }, null, l => l?.Close()).ConfigureAwait(false)).Value;
        if (link is null) {
            Suspect(ad.NodeId, t.SuspectMs);
            return;
        }
        ILanAuth? auth = AuthFor(ad);
        if (auth is null) {
            link.Close();
            Suspect(ad.NodeId, t.SuspectMs);
            return;
        }
        // A handshake that produces no secure link is treated like an unreachable leader.
        var hs = await LanAsync.Within(t.HandshakeMs, () => auth.ClientAsync(link, _rnd), link.Close).ConfigureAwait(false);
        LanSecureLink? secure = hs.Value?.SecureLink;
        if (secure is null) {
            link.Close();
            Suspect(ad.NodeId, t.SuspectMs);
            return;
        }

        // Sends our identity first, then expects the peer's. The certificate comes from the secure
        // link, not from the peer's JSON.
        JsonObject mine = MyIdent(auth);
        LanIdent? peer = (await LanAsync.Within(t.HandshakeMs, async () => {
            try { await secure.SendAsync(mine).ConfigureAwait(false); }
            catch (IOException) { return null; }
            JsonObject? reply = await secure.ReceiveAsync().ConfigureAwait(false);
            return reply is not null && LanIdent.FromJson(reply) is { } ident ? ident with { Cert = secure.Peer } : null;
        }, secure.Close).ConfigureAwait(false)).Value;
        LanAdmission? level = peer is null ? null : AdmitChecked(auth, peer);
        // Rejects a missing identity, an identity whose node id differs from the advert's, or a
        // refused admission.
        if (peer is null || peer.NodeId != ad.NodeId || level is null or LanAdmission.Rejected) {
            secure.Close();
            Suspect(ad.NodeId, t.SuspectMs);
            return;
        }
        // The node answered but is not leader, so only the short RetryMs suspicion applies.
        if (!peer.Leader) {
            secure.Close();
            Suspect(ad.NodeId, t.RetryMs);
            return;
        }
        // When stepping down, the peer's own ident must strictly outrank our current key. An
        // advert alone is not enough.
        if (stepDown && new LanRank.Key(peer.Tier, peer.SinceMs, peer.NodeId) <= MyKey()) {
            secure.Close();
            Suspect(ad.NodeId, t.SuspectMs);
            return;
        }

        var up = new LanPeer(peer.NodeId, secure, peer.Tier, peer, BridgeOf(auth, peer, level), auth, level, _outLimits);
        LanPeer[] stepped;
        string? handedOff = null;
        long startSeq = 0;
        lock (_lock) {
            // пока шло рукопожатие, роль могла смениться
            bool proceed = _role == LanRole.Searching || (_role == LanRole.Leader && stepDown);
            // Only a Searching node, or a leader stepping down, may become follower. Any other
            // role drops the new link.
            if (!proceed) {
                secure.Close();
                return;
            }
            // A stepping-down leader collects its followers to redirect them to the new leader.
            stepped = _role == LanRole.Leader ? _followers.Values.ToArray() : [];
            _followers.Clear();
            // бывший лидер переходит на журнал нового лидера
            if (_role == LanRole.Leader) { _log.Follow(); _followLogId = null; _followLseq = 0; }
            _role = LanRole.Follower;
            _leaderId = peer.NodeId;
            _upstream = up;
            // After a plain reconnect these keep the last journal id and position, so the leader
            // can send an incremental delta. After a step-down they are null and 0.
            handedOff = _followLogId;
            startSeq = _followLseq;
        }
        // Former followers are told the new leader's id, which becomes their redirect hint.
        foreach (LanPeer p in stepped) {
            p.Offer(new JsonObject { ["t"] = "redirect", ["leader"] = peer.NodeId });
            p.CloseAfterFlush();
        }
        Advertise();
        _changes.Fire();
        // The writer starts before the first frames are queued, so sync goes out promptly.
        up.StartWriter(t.PingMs);
        // The leader compares the logId with its own. A missing or different id yields a full
        // baseline from 0, otherwise it pages from startSeq.
        var sync = new JsonObject { ["t"] = "sync", ["lseq"] = startSeq };
        if (handedOff is not null) sync["logId"] = handedOff;
        up.Offer(sync);
        if (auth.Gossip is { } g0) up.Offer(g0.Snapshot());
        // лидер-мост с выборкой отдаёт её прямо по этому соединению
        bool feedUp = _feedKinds.Count > 0 && peer.Surface == "bridge"
            && peer.HasCap("feed-v1") && up.IsBridge;
        // Feed arrives on the leader link, so any side link is closed and not reopened while this
        // flag holds.
        if (feedUp) {
            LanPeer? stale;
            lock (_lock) {
                _feedViaUpstream = true;
                _feedUpstreamNode = peer.NodeId;
                // отдельное соединение за выборкой больше не нужно
                stale = _side;
                _side = null;
            }
            stale?.Close();
            // Subscribes with the feed versions we already have.
            up.Offer(FeedSub());
            if (DocsFrom(peer)) up.Offer(DocSub());
        }
        bool full = false;
        var received = new HashSet<string>(StringComparer.Ordinal); // записи, полученные при полной синхронизации
        bool redirectedAway = false;
        bool reading = true;
        while (reading) {
            // Each receive is bounded by DeadMs. A timeout or a closed link yields null and ends
            // the loop.
            JsonObject? msg = (await LanAsync.Within(t.DeadMs, () => secure.ReceiveAsync(), secure.Close).ConfigureAwait(false)).Value;
            if (msg is null) break;
            switch (JsonText.Str(msg, "t")) {
                case "state":
                    // A full state discards the previous cursor, and received collects ids for
                    // PushMissingAsync.
                    full = LanJson.LanBool(msg, "full") == true;
                    received.Clear();
                    if (full) lock (_lock) _followLseq = 0; // полная синхронизация начинается с нуля
                    break;
                case "delta": {
                    IReadOnlyList<(long n, LanEntry entry)> delta = DecodeDelta(msg);
                    bool changed;
                    lock (_lock) {
                        // от лидера берём только то, что допускает его уровень
                        IReadOnlyList<(long n, LanEntry entry)> kept = up.Level switch {
                            LanAdmission.FullLevel or LanAdmission.BridgeLevel => delta,
                            LanAdmission.KitchenLevel => delta.Where(x =>
                                x.entry.Origin != up.NodeId
                                || _log.StateOf(x.entry.OperationId) is not null
                                || auth.KitchenEntryOk(x.entry, secure.Peer)).ToList(),
                            _ => delta.Where(x => x.entry.AdmittedFrom(up.NodeId)).ToList(),
                        };
                        // Only from a bridge-level leader: our own entries echoed back with
                        // identical bytes are recorded as held.
                        var rejected = up.Level is LanAdmission.BridgeLevel
                            ? kept.Where(x => HeldByBridgeLocked(x.entry)).Select(x => x.entry.OperationId).ToList()
                            : [];
                        // Only accepted entries are stored. Every kept entry still counts for
                        // acknowledgement and the cursor.
                        IReadOnlyList<LanEntry> changedEntries = _log.UpsertAll(
                            kept.Select(x => x.entry).Where(Accepts));
                        foreach (var id in rejected) _bridgeHeld.Add(id);
                        if (up.IsBridge) _log.MarkBridge(kept.Select(x => x.entry.OperationId).ToList(), up.NodeId);
                        foreach ((long lseq, LanEntry e) in kept) {
                            // лидер подтвердил запись, если его состояние не отстаёт от нашего
                            LanEntryState? have = _log.StateOf(e.OperationId);
                            // The leader confirms our entry when its state ranks at least as high
                            // as ours. An entry we do not have counts as rank 0, so it is always
                            // confirmed. Our higher-ranked version stays in _unacked.
                            if ((have.HasValue ? LanEntryStates.Rank(have.Value) : 0) <= LanEntryStates.Rank(e.State)) {
                                _unacked.Remove(e.OperationId);
                                received.Add(e.OperationId);
                            }
                            // The cursor only moves forward, even if deltas arrive out of order.
                            if (lseq > _followLseq) _followLseq = lseq;
                        }
                        // Changed also fires when entries were kept but nothing changed in the
                        // log.
                        changed = changedEntries.Count > 0 || kept.Count > 0;
                    }
                    if (!changed) break;
                    _changes.Fire();
                    break;
                }
                case "synced":
                    lock (_lock) {
                        // Records the leader's journal id and raises the cursor to its announced
                        // lseq, so the next sync from this journal can be incremental.
                        _followLogId = JsonText.Str(msg, "logId");
                        if (LanJson.LanLong(msg, "lseq") is { } syncedSeq && syncedSeq > _followLseq) _followLseq = syncedSeq;
                    }
                    // After a full baseline we push every entry the leader did not send, filtered
                    // by the bridge id when the leader is a bridge. After an incremental sync only
                    // the unconfirmed ids are pushed.
                    if (full) await PushMissingAsync(up, received,
                        up.IsBridge ? up.NodeId : null).ConfigureAwait(false);
                    else await PushUnackedAsync(up).ConfigureAwait(false);
                    full = false;
                    received.Clear();
                    break;
                case "redirect": {
                    // лидер уходит и может назвать нового
                    redirectedAway = true;
                    reading = false;
                    string at = JsonText.Str(msg, "leader") ?? "";
                    if (at.Length > 0 && at != NodeId)
                        lock (_lock) _redirectHint = (at, _clock());
                    break;
                }
                case "feed.err":
                case "feed":
                case "feed.same":
                    // Feed frames are ignored unless this link was set up as the feed source.
                    if (!feedUp) break;
                    OnFeedFrame(msg, peer.NodeId);
                    break;
                case "doc.gone":
                case "doc":
                case "doc.err":
                    // Doc frames additionally require the leader to offer docs and us to want open
                    // orders.
                    if (!feedUp || !DocsFrom(peer)) break;
                    OnDocFrame(msg, peer.NodeId);
                    break;
                case "gossip":
                    OnGossip(up, msg);
                    break;
                case "ident":
                    // A failed recheck closes the link and ends the loop.
                    if (!Recheck(up, msg)) reading = false;
                    break;
                case "kds.draft":
                    // A draft from the leader is only raised locally. Followers do not relay it.
                    if (msg["draft"] is JsonObject d) KdsDraftReceived?.Invoke(d);
                    break;
            }
        }
        // Cleanup touches shared state only if this link is still the current upstream or feed
        // source. A newer link may have replaced it.
        up.Close();
        lock (_lock) {
            if (feedUp && _feedUpstreamNode == peer.NodeId) { _feedViaUpstream = false; _feedUpstreamNode = null; }
            if (ReferenceEquals(_upstream, up)) {
                _upstream = null;
                _leaderId = null;
                if (_role == LanRole.Follower) _role = LanRole.Searching;
                // Losing the leader briefly suspects it for RetryMs, so the next tick does not
                // reconnect at once.
                _suspects[ad.NodeId] = _clock() + _timing.RetryMs;
            }
            // After a redirect the old leader is suspected even if this link was no longer
            // current.
            if (redirectedAway) _suspects[ad.NodeId] = _clock() + _timing.RetryMs;
        }
        Advertise();
        _changes.Fire();
    }

    // ---------- серверная сторона ----------

    private async Task ServeAsync(ILanLink link) {
        // Runs the server handshake within HandshakeMs. Without an auth or a secure link, the
        // incoming link is closed.
        var ch = await LanAsync.Within(_timing.HandshakeMs, () => ServerHandshakeAsync(link), link.Close).ConfigureAwait(false);
        ILanAuth? auth = ch.Value.Auth;
        var hs = ch.Value.Value;
        LanSecureLink? secure = hs?.SecureLink;
        if (auth is null || secure is null) {
            link.Close();
            return;
        }
        // Reads the client's identity within HandshakeMs and binds the certificate from the secure
        // link.
        var m = await LanAsync.Within(_timing.HandshakeMs, async () => {
            JsonObject? msg = await secure.ReceiveAsync().ConfigureAwait(false);
            return msg is not null && LanIdent.FromJson(msg) is { } ident ? ident with { Cert = secure.Peer } : null;
        }, secure.Close).ConfigureAwait(false);
        LanIdent? peer = m.Value;
        LanAdmission? level = peer is null ? null : AdmitChecked(auth, peer);
        // отказ: нет идентификации, это мы сами, это второе соединение или допуск не дан
        if (peer is null || peer.NodeId == NodeId || peer.Side || level is null or LanAdmission.Rejected) {
            secure.Close();
            return;
        }
        // We answer with our own identity before deciding, so a redirected client sees we are not
        // leader.
        try { await secure.SendAsync(MyIdent(auth)).ConfigureAwait(false); }
        catch (IOException) { secure.Close(); return; }
        var handed = new LanPeer(peer.NodeId, secure, peer.Tier, peer, BridgeOf(auth, peer, level), auth, level, _outLimits);
        // решение принять или перенаправить — под одним замком
        string? redirectTo = null;
        bool accepted = false;
        LanPeer? dying = null;
        // Accept and redirect are decided under one lock. A leader replaces any existing link from
        // the same node, and a non-leader redirects to the leader it knows, if any.
        lock (_lock) {
            if (_role == LanRole.Leader) {
                _followers.TryGetValue(peer.NodeId, out dying);
                _followers[peer.NodeId] = handed;
                accepted = true;
            } else redirectTo = _leaderId;
        }
        dying?.Close(); // прежнее соединение того же узла
        // Send errors on the redirect are ignored because the link is closed anyway.
        if (!accepted) {
            var redir = new JsonObject { ["t"] = "redirect" };
            if (redirectTo is not null) redir["leader"] = redirectTo;
            try { await secure.SendAsync(redir).ConfigureAwait(false); } catch (IOException) { }
            secure.Close();
            return;
        }
        // The writer starts before the gossip snapshot is queued.
        handed.StartWriter(_timing.PingMs);
        if (auth.Gossip is { } g0) handed.Offer(g0.Snapshot());
        _changes.Fire(); // появился подчинённый
        bool serving = true;
        while (serving) {
            JsonObject? msg = (await LanAsync.Within(_timing.DeadMs, () => secure.ReceiveAsync(), secure.Close).ConfigureAwait(false)).Value;
            if (msg is null) break;
            switch (JsonText.Str(msg, "t")) {
                case "sync":
                    // Awaited inline, so further messages from this follower wait until all sync
                    // pages have been queued.
                    await ServeSyncAsync(handed, msg).ConfigureAwait(false);
                    break;
                case "push": {
                    // Service-level peers cannot push entries.
                    if (handed.Level is LanAdmission.ServiceLevel) break;
                    List<LanEntry> fromPush = DecodeEntries(msg).Where(e =>
                        Accepts(e) && (handed.Level is LanAdmission.BridgeLevel || e.AdmittedFrom(peer.NodeId))).ToList();
                    bool upserted = false;
                    lock (_lock) {
                        // Only a leader merges pushes. Otherwise the push is dropped.
                        if (_role == LanRole.Leader) {
                            IReadOnlyList<LanEntry> backfilled = _log.UpsertAll(fromPush);
                            var changedIds = backfilled.Select(c => c.OperationId).ToHashSet(StringComparer.Ordinal);
                            // не изменившиеся у лидера записи возвращаем отправителю в текущем состоянии
                            var delta = new List<(long?, LanEntry)>();
                            // Entries the leader already had unchanged are sent back to this
                            // sender only, as a delta in the leader's current state, which lets
                            // the sender clear them from its _unacked.
                            foreach (LanEntry e in fromPush.Where(e => !changedIds.Contains(e.OperationId))) {
                                if (_log.LseqFor(e.OperationId) is { } lseq && _log.Get(e.OperationId) is { } cur)
                                    delta.Add((lseq, cur));
                            }
                            if (delta.Count > 0) OfferEntriesLocked(handed, "delta",
                                delta.Select(x => ((long?)x.Item1, x.Item2)));
                            // Changed entries go to every non-syncing follower, the sender
                            // included, which confirms its push.
                            if (backfilled.Count > 0) BroadcastLocked(backfilled);
                            upserted = true;
                        }
                    }
                    if (upserted) _changes.Fire();
                    break;
                }
                case "yield.ready":
                    OnYieldReady(handed, msg);
                    break;
                case "gossip":
                    OnGossip(handed, msg);
                    break;
                case "ident":
                    if (!Recheck(handed, msg)) serving = false;
                    break;
                case "kds.draft":
                    OnKdsDraft(handed, msg);
                    break;
            }
        }
        // A follower entry is removed only if it is still this link, because a reconnect may
        // already have replaced it.
        handed.Close();
        lock (_lock) {
            if (_followers.TryGetValue(peer.NodeId, out LanPeer? cur) && ReferenceEquals(cur, handed))
                _followers.Remove(peer.NodeId);
        }
        _changes.Fire();
    }

    /// <summary>
    /// <c>kds.draft</c> от подчинённого с полным допуском: отдаём локально и пересылаем остальным подчинённым.
    /// </summary>
    private void OnKdsDraft(LanPeer from, JsonObject msg) {
        // Only full-level followers may send drafts. The draft is raised locally and relayed to
        // every other follower, not back to the sender.
        if (from.Level is not LanAdmission.FullLevel) return;
        if (msg["draft"] is not JsonObject draft) return;
        KdsDraftReceived?.Invoke(draft);
        lock (_lock) {
            foreach (LanPeer o in _followers.Values)
                if (!ReferenceEquals(o, from)) o.Offer(msg);
        }
    }

    /// <summary>Черновик KDS, пришедший по сети.</summary>
    public event Action<JsonObject>? KdsDraftReceived;

    /// <summary>Разослать черновик KDS: лидер — всем подчинённым, подчинённый — лидеру.</summary>
    public void PublishKdsDraft(JsonObject draft)
    {
        // A JsonNode can have only one parent, so the draft is cloned before it is placed into the
        // message.
        var msg = new JsonObject { ["t"] = "kds.draft", ["draft"] = draft.DeepClone() };
        lock (_lock)
        {
            // A leader sends to all followers, a follower to its leader. With no upstream the
            // draft is dropped.
            if (_role == LanRole.Leader)
            {
                foreach (LanPeer p in _followers.Values) p.Offer(msg);
            }
            else
            {
                LanPeer? up = _upstream;
                up?.Offer(msg);
            }
        }
    }

    /// <summary>Разослать изменённые записи подчинённым, которые не заняты синхронизацией.</summary>
    private void BroadcastLocked(IReadOnlyList<LanEntry> changed) {
        // Entries without a position in the log are skipped.
        var items = new List<(long?, LanEntry)>();
        foreach (LanEntry e in changed) {
            if (_log.LseqFor(e.OperationId) is { } lseq)
                items.Add((lseq, e));
        }
        if (items.Count == 0) return;
        // Syncing followers are skipped because their sync pages read the log at send time and
        // include these entries.
        List<LanPeer> interested = _followers.Values.Where(f => !f.Syncing).ToList();
        if (interested.Count == 0) return;
        foreach (LanOutFrame frame in FramesLocked("delta", items))
        {
            // The same frames are offered to each interested follower, and a refusal by one does
            // not affect the others.
            foreach (LanPeer f in interested) f.OfferFrame(frame);
        }
    }

    /// <summary>Журнал и позиция, до которой узел его имеет.</summary>
    internal (string? LogId, long Seq) ReplicaCursor()
    {
        // A leader reports its own journal and head, any other role the followed journal and last
        // received position.
        lock (_lock)
            return _role == LanRole.Leader ? (_log.LogId, _log.Lseq) : (_followLogId, _followLseq);
    }

    /// <summary>Все текущие соединения.</summary>
    internal List<LanPeer> PeersSnapshot() { lock (_lock) return AllPeersLocked(); }

    /// <summary>
    /// Отдать страницы в очередь соединения. Страница, которая не влезает в пустую очередь,
    /// делится пополам; при заполненной очереди ждём её разгрузки. true — отдана последняя страница.
    /// </summary>
    private async Task<bool> OfferPagesAsync(LanPeer p, Func<int, PageStep?> step, bool closeOnStall) {
        // The step callback runs under _lock with the requested page size. After acceptance the
        // size doubles back toward 256. A page refused by an empty queue is halved: 256, 128, …,
        // 1. If even one entry is refused by an empty queue, the peer is closed. A refused page
        // against a non-empty queue waits for it to drain and is retried at the same size.
        int size = 256;
        for (;;) {
            long wait;
            lock (_lock) {
                PageStep? page = step(size);
                if (page is null) return false;
                switch (p.TryOfferAll(page.Value.Frames)) {
                    case LanOfferResult.Accepted:
                        page.Value.Sent?.Invoke();
                        if (page.Value.Last) return true;
                        size = Math.Min(256, size * 2);
                        wait = SyncBacklogBytes;
                        break;
                    case LanOfferResult.Closed:
                        return false;
                    default:
                        // The queue is empty, so the page itself is too large for the limits.
                        if (p.PendingFrames == 0) {
                            if (size == 1) {
                                p.Close();
                                return false;
                            }
                            size = Math.Max(1, size / 2);
                            continue;
                        }
                        // Waits down to SyncBacklogBytes when the backlog is above it, otherwise
                        // with a threshold of 0.
                        wait = p.Pending > SyncBacklogBytes ? SyncBacklogBytes : 0;
                        break;
                }
            }
            // A drain that does not happen within DeadMs ends paging. closeOnStall then decides
            // whether the peer is closed.
            if (!await p.WaitBelowAsync(wait, _timing.DeadMs).ConfigureAwait(false)) break;
        }
        if (closeOnStall) p.Close();
        return false;
    }

    /// <summary>Ответ лидера на <c>sync</c>: <c>state</c>, страницы записей и <c>synced</c>.</summary>
    private async Task ServeSyncAsync(LanPeer p, JsonObject msg) {
        // Announces the state, then pages the log to this follower with broadcasts paused.
        // Example: the follower sends logId L and lseq 40, and the leader is on L at 55, so state
        // says full=false and paging starts after 40. With another logId it says full=true and
        // starts at 0.
        string logId;
        long after;
        lock (_lock) {
            if (_role != LanRole.Leader) return;
            logId = _log.LogId;
            bool baseline = JsonText.Str(msg, "logId") != logId;
            after = baseline ? 0 : LanJson.LanLong(msg, "lseq") ?? 0;
            // пока идёт синхронизация, рассылка изменений этому подчинённому приостановлена
            p.Syncing = true;
            p.Offer(new JsonObject {
                ["t"] = "state",
                ["logId"] = logId,
                ["lseq"] = _log.Lseq,
                ["full"] = baseline,
            });
        }
        try {
            await OfferPagesAsync(p, size => {
                // Paging stops if this node lost leadership or switched journals mid-sync.
                if (_role != LanRole.Leader || _log.LogId != logId) return null;
                IReadOnlyList<(long Lseq, LanEntry Entry)>? page = _log.TrySince(after, size);
                // If the log cannot serve from this position, the follower is closed.
                if (page is null) {
                    p.Close();
                    return null;
                }
                List<LanOutFrame> frames = FramesLocked("delta",
                    page.Select(x => ((long?)x.Lseq, x.Entry)));
                // A short page is the last one. A synced frame with the current head is appended,
                // and Syncing is cleared only once the frames are accepted.
                if (page.Count < size) {
                    frames.Add(new LanOutFrame(LanJson.Write(new JsonObject {
                        ["t"] = "synced", ["logId"] = _log.LogId, ["lseq"] = _log.Lseq,
                    }), false));
                    return new PageStep(frames, true, () => { p.Syncing = false; });
                }
                // The cursor moves only in the Sent callback, so a refused page is retried from
                // the same position.
                long next = page[^1].Lseq;
                return new PageStep(frames, false, () => { after = next; });
            }, closeOnStall: true).ConfigureAwait(false);
        } finally {
            // Syncing is cleared on every exit, otherwise broadcasts would skip this follower for
            // good.
            lock (_lock)
                p.Syncing = false;
        }
    }

    /// <summary>
    /// Pages our log by ord, restricted by bridge when one is given, and pushes every entry the
    /// leader did not send during the full sync. Pushed ids become unconfirmed, and a stall leaves
    /// the link open.
    /// </summary>
    private async Task PushMissingAsync(LanPeer up, HashSet<string> received, string? bridge) {
        long ord = 0;
        await OfferPagesAsync(up, size => {
            IReadOnlyList<(long Ord, LanEntry Entry)>? page = _log.TryPage(ord, size, bridge);
            if (page is null) return null;
            var missing = page.Where(x => !received.Contains(x.Entry.OperationId)).Select(x => x.Entry).ToList();
            foreach (LanEntry e in missing) AddUnacked(e.OperationId);
            List<LanOutFrame> frames = FramesLocked("push",
                missing.Select(e => ((long?)null, e)));
            long next = page.Count > 0 ? page[^1].Ord : ord;
            return new PageStep(frames, page.Count < size, () => ord = next);
        }, closeOnStall: false).ConfigureAwait(false);
    }

    /// <summary>
    /// Works on a snapshot of the unconfirmed ids. Ids no longer in the log produce no entry, and
    /// the page that consumes the last id is the final one.
    /// </summary>
    private async Task PushUnackedAsync(LanPeer up) {
        List<string> ops;
        lock (_lock) ops = _unacked.ToList();
        int pos = 0;
        await OfferPagesAsync(up, size => {
            var page = ops.Skip(pos).Take(size).ToList();
            List<LanEntry> entries = page.Select(_log.Get).OfType<LanEntry>().ToList();
            List<LanOutFrame> frames = FramesLocked("push",
                entries.Select(e => ((long?)null, e)));
            int next = pos + page.Count;
            return new PageStep(frames, next >= ops.Count, () => pos = next);
        }, closeOnStall: false).ConfigureAwait(false);
    }

    /// <summary>
    /// Мост сообщил <c>yield.ready</c>: если ранг и состояние его журнала позволяют,
    /// лидер уступает ему и перенаправляет к нему подчинённых.
    /// </summary>
    private void OnYieldReady(LanPeer p, JsonObject msg) {
        LanPeer[] stepped;
        lock (_lock) {
            // Considered only while this node leads and the sender is a bridge with a known
            // identity.
            if (_role != LanRole.Leader || !p.IsBridge || p.Ident is not { } idBridge) return;
            // The bridge holds exactly our journal when it reports the same logId and the same
            // lseq.
            bool sameJournal = JsonText.Str(msg, "logId") == _log.LogId
                && LanJson.LanLong(msg, "lseq") == _log.Lseq;
            if (!LanRank.YieldToBridge(MyTier(), _caps, idBridge.Surface, idBridge.Tier,
                    sameJournal, LanJson.LanBool(msg, "diskOk") == true)) return;
            _role = LanRole.Searching;
            _leaderId = null;
            _waitingFor = null;
            // The hint makes the next tick follow the bridge even before it advertises leadership.
            _redirectHint = (p.NodeId, _clock());
            _log.Follow();
            _followLogId = null;
            _followLseq = 0;
            stepped = _followers.Values.ToArray();
            _followers.Clear();
        }
        foreach (LanPeer f in stepped) {
            // Followers are redirected to the bridge by name, so they follow it too.
            f.Offer(new JsonObject { ["t"] = "redirect", ["leader"] = p.NodeId });
            f.CloseAfterFlush();
        }
        Advertise();
        _changes.Fire();
    }

    // ---------- второе соединение за выборкой ----------

    /// <summary>Мост с выборкой, к которому стоит открыть второе соединение, если оно нужно.</summary>
    private LanAdvert? PickSideLocked(List<LanAdvert> ads, long now) {
        // A side link is wanted only for a node with feed kinds, an active Leader or Follower
        // role, and no open or pending side link. It must also not be in a follow attempt, must
        // not already get the feed from its leader, and must be past the retry time.
        if (_feedKinds.Count == 0 || _side is not null || _sideConnecting
            || _feedViaUpstream || now < _sideRetryAt || _role is not (LanRole.Leader or LanRole.Follower)
            || _connecting) return null;
        // Picks the strongest bridge advert that carries a feed. A follower excludes its own
        // leader.
        return Best(ads.Where(a => a.Bridge && a.Feed
            && (_role != LanRole.Follower || a.NodeId != _leaderId)));
    }

    /// <summary>
    /// Opens a second connection to a feed bridge, identifying as a side link that never claims
    /// leadership. It subscribes to feed and docs and consumes their frames until the link ends.
    /// Our own ServeAsync refuses side identities.
    /// </summary>
    private async Task SideLinkAsync(LanAdvert ad) {
        Timing t = _timing;
        LanPeer? side = null;
        bool established = false;
        try {
            var lc = await LanAsync.Within(t.HandshakeMs, async () => {
                try { return await _network.ConnectAsync(ad.Host, ad.Port).ConfigureAwait(false); }
                catch (Exception) { return null as ILanLink; }
            }, null, l => l?.Close()).ConfigureAwait(false);
            if (lc.Value is not { } link) return;
            ILanAuth? auth = AuthFor(ad);
            if (auth is null) { link.Close(); return; }
            var hs = await LanAsync.Within(t.HandshakeMs, () => auth.ClientAsync(link, _rnd), link.Close).ConfigureAwait(false);
            LanSecureLink? secure = hs.Value?.SecureLink;
            if (secure is null) { link.Close(); return; }

            JsonObject mine = MyIdent(auth, side: true);
            var pk = await LanAsync.Within(t.HandshakeMs, async () => {
                try { await secure.SendAsync(mine).ConfigureAwait(false); }
                catch (IOException) { return null; }
                JsonObject? reply = await secure.ReceiveAsync().ConfigureAwait(false);
                return reply is not null && LanIdent.FromJson(reply) is { } ident ? ident with { Cert = secure.Peer } : null;
            }, secure.Close).ConfigureAwait(false);
            LanIdent? peer = pk.Value;
            LanAdmission? level = peer is null ? null : AdmitChecked(auth, peer);
            // Besides admission and the node id match, the peer must be a bridge surface with
            // feed-v1 and qualify as a bridge.
            if (peer is null || peer.NodeId != ad.NodeId || level is null or LanAdmission.Rejected
                || peer.Surface != "bridge" || !peer.HasCap("feed-v1")
                || !BridgeOf(auth, peer, level)) { secure.Close(); return; }

            side = new LanPeer(peer.NodeId, secure, peer.Tier, peer, true, auth, level, _outLimits);
            lock (_lock) {
                // Rechecked under the lock, since the node may have stopped or gained a feed
                // source during the handshake.
                if (_role == LanRole.Stopped || _feedViaUpstream || _side is not null) { secure.Close(); side = null; return; }
                _side = side;
            }
            established = true;
            _changes.Fire();
            side.StartWriter(t.PingMs);
            side.Offer(FeedSub());
            bool docs = DocsFrom(peer);
            if (docs) side.Offer(DocSub());
            if (auth.Gossip is { } g0) side.Offer(g0.Snapshot());
            bool reading = true;
            while (reading) {
                JsonObject? msg = (await LanAsync.Within(t.DeadMs, () => secure.ReceiveAsync(),
                            secure.Close).ConfigureAwait(false)).Value;
                if (msg is null) break;
                switch (JsonText.Str(msg, "t")) {
                    // Feed frames are accepted here without further checks, because this link
                    // exists only for the feed.
                    case "feed" or "feed.same" or "feed.err":
                        OnFeedFrame(msg, peer.NodeId);
                        break;
                    // Doc frames are handled only if DocsFrom held for this bridge.
                    case var kind when docs && LanOrderDocStore.IsFrame(kind):
                        OnDocFrame(msg, peer.NodeId);
                        break;
                    case "gossip":
                        OnGossip(side, msg);
                        break;
                    case "ident":
                        if (!Recheck(side, msg)) reading = false;
                        break;
                }
            }
        } finally {
            // The retry time depends on whether the link was ever established. With the defaults,
            // a working link that dropped is retried after 1 s, and a failed attempt after 10 s.
            side?.Close();
            lock (_lock) {
                if (side is not null && ReferenceEquals(_side, side)) _side = null;
                _sideConnecting = false;
                _sideRetryAt = _clock() + (established ? t.RetryMs : t.SuspectMs);
            }
            if (established) _changes.Fire();
        }
    }

    /// <summary>
    /// Changed fires only when the assembler reports the frame as newer than what it held.
    /// </summary>
    private void OnFeedFrame(JsonObject msg, string from) {
        bool fresher;
        lock (_lock) fresher = _feed.Accept(msg, _clock(), from);
        if (fresher) _changes.Fire();
    }

    // ---------- выборка: документы заказов ----------

    /// <summary>Брать ли у участника документы заказов: он их отдаёт, а нам нужны открытые заказы.</summary>
    private bool DocsFrom(LanIdent peer)
        => peer.HasCap("order-doc-v1") && _feedKinds.Contains("orders-open");

    /// <summary>
    /// Changed fires only when the doc store applied the frame.
    /// </summary>
    private void OnDocFrame(JsonObject msg, string from) {
        bool applied;
        lock (_lock) applied = _docs.Accept(msg, _clock(), from);
        if (applied) _changes.Fire();
    }

    /// <summary>
    /// Subscription built from the docs we already hold.
    /// </summary>
    private JsonObject DocSub() { lock (_lock) return LanOrderDocStore.Sub(_docs.Have()); }

    /// <summary>
    /// Lists our feed kinds and the versions held for them. Example: kinds ["orders-open"] with a
    /// held version v gives have {"orders-open": v}. Held kinds we did not ask for are left out.
    /// </summary>
    private JsonObject FeedSub() {
        var kinds = new JsonArray();
        foreach (string k in _feedKinds) kinds.Add(k);
        var have = new JsonObject();
        lock (_lock) {
            foreach ((string k, string vsn) in _feed.Have()) if (_feedKinds.Contains(k)) have[k] = vsn;
        }
        return new JsonObject { ["t"] = "feed.sub", ["kinds"] = kinds, ["have"] = have };
    }

    /// <summary>
    /// Built under the lock, so the leader flag and logId match the role at that moment. Side links
    /// always send them as not leader with no log id.
    /// </summary>
    private JsonObject MyIdent(ILanAuth auth, bool side = false) {
        lock (_lock) {
            // второе соединение лидером себя не называет
            bool asLeader = !side && _role == LanRole.Leader;
            return new LanIdent(NodeId, _surface, MyTier(), _sinceMs,
                asLeader, asLeader ? _log.LogId : null, auth.Identity.Grant(), _caps, side,
                auth.Identity.Chain(), null).ToJson();
        }
    }

    /// <summary>Подчинённые, лидер и второе соединение.</summary>
    private List<LanPeer> AllPeersLocked() {
        // Follower links plus the leader link and the side link, whichever exist.
        var all = _followers.Values.ToList();
        LanPeer? up = _upstream;
        if (up is not null) all.Add(up);
        LanPeer? sd = _side;
        if (sd is not null) all.Add(sd);
        return all;
    }

    /// <summary>Разослать изменившиеся сведения контуров и заново проверить допуск всех соединений.</summary>
    private void SpreadGossip() {
        // The first fingerprint per auth is only recorded. A later change sends that auth's
        // snapshot to links using it and then rechecks admission on every link.
        var changed = false;
        foreach (ILanAuth auth in _auths) {
            if (auth.Gossip is not { } g) continue;
            string fp = g.Fingerprint();
            List<LanPeer> to;
            lock (_lock) {
                bool had = _gossipFp.TryGetValue(auth, out string? prev);
                _gossipFp[auth] = fp;
                // Here continue also leaves the lock block.
                if (!had || prev == fp) continue;
                to = AllPeersLocked().Where(p => ReferenceEquals(p.Auth, auth)).ToList();
            }
            changed = true;
            JsonObject snap = g.Snapshot();
            foreach (LanPeer p in to) p.Offer(snap);
        }
        if (!changed) return;
        List<LanPeer> peers;
        lock (_lock) peers = AllPeersLocked();
        foreach (LanPeer p in peers) Recheck(p, null);
        _changes.Fire();
    }

    /// <summary>
    /// Only gossip accepted by the link's auth triggers rechecks and re-spreading. SpreadGossip
    /// then forwards it if the fingerprint changed.
    /// </summary>
    private void OnGossip(LanPeer p, JsonObject msg) {
        if (p.Auth?.Gossip is not { } g || !g.Accept(p.NodeId, msg)) return;
        List<LanPeer> peers;
        lock (_lock) peers = AllPeersLocked();
        foreach (LanPeer q in peers) Recheck(q, null);
        SpreadGossip();
        _changes.Fire();
    }

    /// <summary>
    /// Перепроверить допуск участника — по новой идентификации из <paramref name="msg" />
    /// или по прежней. Не прошедшее проверку соединение закрывается.
    /// </summary>
    private bool Recheck(LanPeer p, JsonObject? msg) {
        // A link without an auth is kept as is.
        ILanAuth? auth = p.Auth;
        if (auth is null) return true;
        LanIdent? after = null;
        if (msg is not null) {
            // An ident for another node id counts as invalid and closes the link at once. The copy
            // gets the certificate of the live link.
            if (LanIdent.FromJson(msg) is { } a && a.NodeId == p.NodeId)
                (after = a with { }).Cert = p.Link.Peer;
        } else after = p.Ident;
        LanAdmission? level = after is null ? null : AdmitChecked(auth, after);
        if (after is null || level is null or LanAdmission.Rejected) {
            // A failed periodic recheck flushes before closing. A failed ident message closes
            // immediately.
            if (msg is null) p.CloseAfterFlush();
            else p.Close();
            return false;
        }
        p.Ident = after;
        p.Level = level;
        p.IsBridge = BridgeOf(auth, after, level);
        if (msg is not null) _changes.Fire();
        return true;
    }

    /// <summary>
    /// The auth is chosen by the version in the client's hello. Example: a node with only v2 that
    /// receives v=1 replies unknown_key, and any other unknown version gets unsupported_version.
    /// </summary>
    private async Task<(ILanAuth? Auth, LanHandshakeResult? Value)> ServerHandshakeAsync(ILanLink link) {
        // контур выбирается по версии из приветствия клиента
        var (closed, hello) = await LanHandshake.ReceiveHelloAsync(link).ConfigureAwait(false);
        if (closed || hello is null) {
            link.Close();
            return (null, LanHandshake.Fail(closed ? "closed" : "protocol"));
        }
        int? v = LanJson.LanInt(hello, "v");
        ILanAuth? auth = _auths.FirstOrDefault(a => a.Version == v);
        if (auth is null) {
            var denied = await LanHandshake.DenyAsync(link,
                v == 1 ? "unknown_key" : "unsupported_version").ConfigureAwait(false);
            return (null, denied);
        }
        var served = await auth.ServerAsync(link, hello, _rnd).ConfigureAwait(false);
        return (auth, served);
    }

    // ---------- кадры записей на проводе ----------

    internal static JsonObject Push(IEnumerable<LanEntry> list) {
        // Push frames carry entries without sequence numbers.
        var entries = new JsonArray();
        foreach (LanEntry e in list) entries.Add(e.ToJson());
        return new JsonObject { ["t"] = "push", ["entries"] = entries };
    }

    /// <summary>
    /// Each entry's JSON gets its leader sequence as "n".
    /// </summary>
    internal static JsonObject Delta(IEnumerable<(long Lseq, LanEntry Entry)> items) {
        var a = new JsonArray();
        foreach ((long lseq, LanEntry e) in items) {
            JsonObject o = e.ToJson();
            o["n"] = lseq;
            a.Add(o);
        }
        return new JsonObject { ["t"] = "delta", ["entries"] = a };
    }

    /// <summary>Записи кадра <c>push</c>; нераспознанные пропускаются.</summary>
    internal static IReadOnlyList<LanEntry> DecodeEntries(JsonObject msg)
        => (msg["entries"] as JsonArray ?? new JsonArray())
            .OfType<JsonObject>().Select(LanEntry.FromJson).OfType<LanEntry>().ToList();

    /// <summary>Записи кадра <c>delta</c> с их номерами в журнале лидера.</summary>
    internal static IReadOnlyList<(long Lseq, LanEntry Entry)> DecodeDelta(JsonObject msg)
    {
        // Non-object items and unparsable entries are skipped, and a missing "n" becomes 0.
        // Example: [{…,"n":7}, 5] yields one item with sequence 7.
        var list = new List<(long, LanEntry)>();
        foreach (var item in msg["entries"] as JsonArray ?? new JsonArray())
        {
            if (item is not JsonObject o) continue;
            var e = LanEntry.FromJson(o);
            if (e is not null) list.Add((LanJson.LanLong(o, "n") ?? 0, e));
        }
        return list;
    }

    /// <summary>
    /// Does nothing before the endpoint is known or after Stop. Only a leader advertises its log
    /// id, and both tags are sent so nodes of either auth version can match.
    /// </summary>
    private void Advertise()
    {
        lock (_lock)
        {
            LanEndpoint? ep = _endpoint;
            if (ep is null || _role == LanRole.Stopped) return;
            bool asLeader = _role == LanRole.Leader;
            _discovery.Advertise(new LanAdvert(NodeId, _advertTag, ep.Host, ep.Port,
                MyTier(), _sinceMs, asLeader, asLeader ? _log.LogId : null, false, false,
                _advertTag2));
        }
    }
}
