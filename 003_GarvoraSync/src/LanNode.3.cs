/*
 * Runs one peer of a LAN group. After start it listens, advertises itself through discovery, and a
 * periodic tick reads the other peers' adverts to decide whether to follow a leader, wait, or
 * lead. A follower keeps one upstream link: it asks for a sync from its last log id and sequence,
 * applies delta frames into the log, and pushes back entries the leader has not yet echoed. A
 * leader accepts incoming links as followers, serves paged syncs and broadcasts deltas. An
 * optional side link to a bridge carries feed and order-doc frames when the upstream does not.
 * Role, peer and log state share one mutex, and change notifications fire only after it is
 * released.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Garvora.Core;

namespace Garvora.Sync;

/// <summary>
/// One peer in a LAN group: no coordinator, backend or time server. Searches, becomes
/// leader or follower, owns the log. <see cref="Changed"/> fires after the mutex, and
/// observers re-read synchronously from whatever thread the event fires on. Crypto runs,
/// and gossip is applied, outside the mutex.
/// </summary>
public sealed class LanNode
{
    /// <summary>
    /// Declared surface label, sent in idents and turned into a tier by MyTier on every call.
    /// </summary>
    private readonly string _surface;
    /// <summary>
    /// Sorted newest version first by the constructor, so index 0 supplies the location and the
    /// owner identity.
    /// </summary>
    private readonly IReadOnlyList<ILanAuth> _auths;
    private readonly string _locationId;
    /// <summary>Wire tag for discovery: the v1 auth's tag when present, else the highest version's.</summary>
    private readonly string _advertTag;
    /// <summary>The first other auth tag, carried in the same advert.</summary>
    private readonly string? _advertTag2;
    private readonly ILanNetwork _network;
    private readonly ILanDiscovery _discovery;
    private readonly LanLog _log;
    /// <summary>
    /// Milliseconds since the Unix epoch by default. Every deadline and suspicion expiry is
    /// compared against this clock.
    /// </summary>
    private readonly Func<long> _clock;
    private readonly Timing _timing;
    private readonly Func<bool> _charging;
    private readonly bool _passive;
    private readonly ILanRandom _rnd;
    private readonly Func<string> _logIdFactory;
    private readonly IReadOnlyList<string> _caps;
    private readonly IReadOnlyList<string> _feedKinds;
    /// <summary>
    /// Starts at the enum default. StartAsync only proceeds when this is Stopped, which is what
    /// Stop also sets.
    /// </summary>
    private LanRole _role;
    private string? _leaderId;
    private LanEndpoint? _endpoint;
    /// <summary>
    /// Anchor for the SettleMs grace period during which a Searching node only looks for an
    /// existing leader.
    /// </summary>
    private long _startedAt;
    /// <summary>
    /// Set together with _startedAt at start and sent in adverts and idents as part of the rank
    /// key.
    /// </summary>
    private long _sinceMs;
    /// <summary>
    /// Set while a follow attempt runs, so Tick makes no role decision until the background
    /// FollowLeaderAsync has taken the link or given up.
    /// </summary>
    private bool _connecting;
    /// <summary>
    /// Clock reading of the last prune. Prune runs at most once every PruneEveryMs.
    /// </summary>
    private long _lastPrune;
    /// <summary>
    /// Best non-leader candidate that outranks this node and the time waiting for it began. After
    /// LeaderWaitMs with no leader appearing, that candidate is suspected.
    /// </summary>
    private (string Node, long At)? _waitingFor;
    /// <summary>
    /// Node named by a redirect or by a yield. While it is younger than SuspectMs, a Searching node
    /// may connect to it even though its advert does not say leader.
    /// </summary>
    private (string Node, long At)? _redirectHint;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// True while feed frames arrive on the upstream link. In that case any side link is closed and
    /// PickSideLocked picks none.
    /// </summary>
    private bool _feedViaUpstream;
    private string? _feedUpstreamNode;
    /// <summary>
    /// Dedicated feed link to a bridge, used only when the upstream cannot carry the feed.
    /// </summary>
    private LanPeer? _side;
    private bool _sideConnecting;
    /// <summary>
    /// Earliest clock time for the next side-link attempt, set in SideLinkAsync's cleanup.
    /// </summary>
    private long _sideRetryAt;
    /// <summary>
    /// Current leader link. Cleanup paths compare by reference so that a stale session never clears
    /// a newer one.
    /// </summary>
    private LanPeer? _upstream;
    /// <summary>
    /// Log id and highest delta sequence seen from the leader, sent in the sync request. A matching
    /// log id lets the leader send only newer entries.
    /// </summary>
    private string? _followLogId;
    private long _followLseq;
    /// <summary>
    /// 4 MiB backlog ceiling. Sync and push paging wait for a peer's outgoing queue to drop below
    /// it before sending the next page.
    /// </summary>
    internal const long SyncBacklogBytes = 4_194_304;
    /// <summary>
    /// Last gossip fingerprint per auth. SpreadGossip compares against it to detect a change.
    /// </summary>
    private readonly Dictionary<ILanAuth, string> _gossipFp = new();
    /// <summary>Kind buffers mirrored from the bridge and a read-only handle on them.</summary>
    private readonly LanFeedAssembler _feed = new();
    /// <summary>The orders-open source and the same reader for bridge-synced docs.</summary>
    private readonly LanOrderDocStore _docs = new();
    private readonly LanChanges _changes = new();
    private readonly object _lock = new();
    /// <summary>
    /// Node id mapped to the clock time until which that node is not chosen as a leader target.
    /// </summary>
    private readonly Dictionary<string, long> _suspects = new(StringComparer.Ordinal);
    /// <summary>
    /// Operation ids sent upstream but not yet seen back in a delta at an equal or higher state.
    /// </summary>
    private readonly HashSet<string> _unacked = new(StringComparer.Ordinal);
    /// <summary>
    /// Operations that LanFrames.Split reported through its callback. Only their count is exposed,
    /// in Status.
    /// </summary>
    private readonly HashSet<string> _oversized = new(StringComparer.Ordinal);
    /// <summary>
    /// Own entries that arrived from a bridge upstream with envelope bytes identical to the local
    /// copy. BridgeHeld returns a copy of this set.
    /// </summary>
    private readonly HashSet<string> _bridgeHeld = new(StringComparer.Ordinal);
    /// <summary>
    /// Followers keyed by node id. A second link from the same node replaces the first, which is
    /// then closed.
    /// </summary>
    private readonly Dictionary<string, LanPeer> _followers = new(StringComparer.Ordinal);

    /// <param name="nodeId">Rendezvous id; also the log origin.</param>
    /// <param name="surface">Declared role label; the tier is derived from it, the charging probe and the passive flag (LanRank.Tier).</param>
    /// <param name="ring">Keys and circle policy.</param>
    public LanNode(
        string nodeId, string surface, LanKeyRing ring, ILanNetwork network,
        ILanDiscovery discovery, LanLog log, ILanIdentity identity,
        Func<long>? clock = null, Timing? timing = null, Func<bool>? charging = null,
        bool passive = false, ILanRandom? rnd = null, Func<string>? logIdFactory = null,
        IReadOnlyList<string>? caps = null, IReadOnlyList<string>? feedKinds = null)
        : this(nodeId, surface, [new LanAuthV1(ring, identity)], network, discovery, log, clock, timing, charging, passive, rnd, logIdFactory, caps, feedKinds)
    {
    }

    /// <summary>
    /// Main constructor. The auth list must be non-empty and must share one location id; every
    /// optional dependency falls back to a default.
    /// </summary>
    public LanNode(
        string nodeId, string surface, IReadOnlyList<ILanAuth> auths, ILanNetwork network,
        ILanDiscovery discovery, LanLog log,
        Func<long>? clock = null, Timing? timing = null, Func<bool>? charging = null,
        bool passive = false, ILanRandom? rnd = null, Func<string>? logIdFactory = null,
        IReadOnlyList<string>? caps = null, IReadOnlyList<string>? feedKinds = null)
    {
        // At least one auth is required, because index 0 later supplies the location and the
        // owner.
        if (auths.Count == 0)
            throw new ArgumentException("lan node without auth", nameof(auths));
        // Every auth must belong to one location. Duplicate location ids collapse under Distinct,
        // so only differing ids fail this check.
        if (auths.Select(a => a.LocationId).Distinct(StringComparer.Ordinal).Count() != 1)
            throw new ArgumentException("lan auths of different locations", nameof(auths));
        NodeId = nodeId;
        _surface = surface;
        // Sorting by version descending makes index 0 the newest auth, and its location and owner
        // are used for acceptance checks.
        _auths = auths.OrderByDescending(a => a.Version).ToList();
        _locationId = _auths[0].LocationId;
        // The v1 tag is preferred for discovery. With auths v2 and v1 the advert carries v1's tag
        // and Tag2 gets v2's; with only v2, it carries v2's tag and Tag2 is null.
        _advertTag = (_auths.FirstOrDefault(a => a.Version == 1) ?? _auths[0]).Tag;
        _advertTag2 = _auths.Select(a => a.Tag).FirstOrDefault(t => t != _advertTag);
        _network = network;
        _discovery = discovery;
        _log = log;
        // Each default below applies only when the caller passed null: wall-clock milliseconds,
        // default timings, never charging, the shared random source, a Uuid7 log id and default
        // caps.
        _clock = clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        _timing = timing ?? new Timing();
        _charging = charging ?? (() => false);
        _passive = passive;
        _rnd = rnd ?? SystemLanRandom.Instance;
        _logIdFactory = logIdFactory ?? (() => Uuid7.Generate());
        _caps = caps ?? LanCaps.Default;
        _feedKinds = feedKinds ?? Array.Empty<string>();
    }

    public string NodeId { get; }

    /// <summary>Change notifications as an async stream.</summary>
    public IAsyncEnumerable<bool> Updates(CancellationToken ct = default) => _changes.Stream(ct);

    /// <summary>Reentrancy rule: raised after the lock is released.</summary>
    public event Action? Changed
    {
        add => _changes.Changed += value;
        remove => _changes.Changed -= value;
    }

    /// <summary>
    /// Snapshot of role and counters, taken under the mutex so the role, the peers and the log id
    /// agree with each other.
    /// </summary>
    public LanStatus Status()
    {
        lock (_lock)
        {
            // A leader lists its followers in ordinal order. A follower lists only its leader.
            // Searching or stopped nodes list no peers.
            var peers = _role switch
            {
                LanRole.Leader => _followers.Keys.OrderBy(x => x, StringComparer.Ordinal).ToList(),
                LanRole.Follower when _leaderId is not null => [_leaderId],
                _ => new List<string>(),
            };
            // The log id comes from the node's own log while it leads and from the followed
            // leader's last synced id otherwise. The feed node is the upstream when it carries the
            // feed, else the side peer.
            return new LanStatus
            {
                Role = _role,
                NodeId = NodeId,
                LeaderId = _leaderId,
                LogId = _role == LanRole.Leader ? _log.LogId : _followLogId,
                Entries = _log.Count,
                OpenEntries = _log.OpenCount,
                Peers = peers,
                FeedNode = _feedViaUpstream ? _feedUpstreamNode : _side?.NodeId,
                StorageError = _log.StorageError,
                Oversized = _oversized.Count,
            };
        }
    }

    public IReadOnlyList<LanEntry> Entries()
    {
        lock (_lock) return _log.All();
    }

    /// <summary>Lets an adapter re-read after a failed projection tick instead of waiting for another event.</summary>
    public LanEntry? Entry(string operationId)
    {
        lock (_lock) return _log.Get(operationId);
    }

    public LanEntryState? StateOf(string operationId)
    {
        lock (_lock) return _log.StateOf(operationId);
    }

    /// <summary>On a bridge this is the whole mirror overlay; on a kitchen it covers only what this node witnessed, and the local sweep reconciles it against the bridge's log.</summary>
    public IReadOnlyList<string> OpenOwnIds(string origin)
    {
        lock (_lock) return _log.OpenOwnIds(origin);
    }

    /// <summary>Applied records of an origin, for projections that consume the mirror.</summary>
    public IReadOnlyList<string> AppliedOwnIds(string origin)
    {
        lock (_lock) return _log.AppliedIds(origin);
    }

    /// <summary>Bridge renderers only: open entries of another origin since a created-time cursor, the refresh working set instead of an every-change sweep.</summary>
    public IReadOnlyList<LanEntry> OverlayEntries(string selfOrigin, long sinceMs, int limit)
    {
        lock (_lock) return _log.OpenWindow(selfOrigin, sinceMs, limit);
    }

    /// <summary>Keyset page of open entries of another origin by created time and hub sequence: the bootstrap path that does not pin the mutex or the hub store for the whole history at once.</summary>
    public IReadOnlyList<(long Ord, LanEntry Entry)> OpenOthersPage(string selfOrigin, long afterCreated, long afterOrd, int limit)
    {
        lock (_lock) return _log.OpenOthersPage(selfOrigin, afterCreated, afterOrd, limit);
    }

    /// <summary>Ids the upstream bridge holds in its own log, not yet confirmed by hub sync: whatever its first full sync already counted as away.</summary>
    public IReadOnlySet<string> BridgeHeld()
    {
        // Copies the set under the mutex, so callers can enumerate it while deltas keep adding to
        // the original.
        lock (_lock) return _bridgeHeld.ToHashSet(StringComparer.Ordinal);
    }

    public LanFeedSnapshot Feed(string kind)
    {
        lock (_lock) return _feed.Snapshot(kind);
    }

    public IReadOnlyDictionary<string, LanOrderDoc> OrderDocs()
    {
        lock (_lock) return _docs.Docs;
    }

    public string? FeedError(string kind)
    {
        lock (_lock) return _feed.Error(kind);
    }

    /// <summary>
    /// Only a stopped node starts. Both the role flip and the new cancellation source are set under
    /// the mutex before any awaits.
    /// </summary>
    public async Task StartAsync()
    {
        CancellationToken ct;
        lock (_lock)
        {
            if (_role != LanRole.Stopped) return;
            _role = LanRole.Searching;
            // The start time and the rank time share one clock reading, so the settle period and
            // the rank key start from the same moment.
            _startedAt = _sinceMs = _clock();
            _cts = new CancellationTokenSource();
            ct = _cts.Token;
        }
        LanEndpoint? ep;
        try
        {
            // Listening happens outside the mutex. ServeAsync becomes the handler for every
            // inbound link.
            ep = await _network.ListenAsync(ServeAsync).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // A failed listen restores Stopped and notifies, so observers do not see a Searching
            // node with no endpoint.
            lock (_lock) _role = LanRole.Stopped;
            _changes.Fire();
            return;
        }
        lock (_lock)
        {
            // A Stop that ran while the listen was pending wins, and the endpoint is not recorded.
            if (_role == LanRole.Stopped) return;
            _endpoint = ep;
        }
        Advertise();
        _changes.Fire();
        var every = _timing.TickMs;
        // Background tick loop that runs until Stop cancels the token. Exceptions from Tick are
        // swallowed so one failing tick cannot end the loop.
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                try { Tick(); } catch (Exception) { }
                await LanAsync.Sleep(every, ct).ConfigureAwait(false);
            }
        }, CancellationToken.None);
    }

    /// <summary>
    /// Takes and clears every link and the token under the mutex, then closes them outside it so
    /// close callbacks cannot deadlock on the mutex.
    /// </summary>
    public void Stop()
    {
        LanPeer? up;
        LanPeer? sideP;
        LanPeer[] fs;
        CancellationTokenSource? cts;
        lock (_lock)
        {
            _role = LanRole.Stopped;
            cts = _cts;
            _cts = null;
            up = _upstream;
            _upstream = null;
            sideP = _side;
            _side = null;
            _feedViaUpstream = false;
            fs = _followers.Values.ToArray();
            _followers.Clear();
            _leaderId = null;
            _endpoint = null;
            // Passing null to discovery removes this node's advert while the role is already
            // Stopped.
            _discovery.Advertise(null);
        }
        cts?.Cancel();
        up?.Close();
        sideP?.Close();
        foreach (var f in fs) f.Close();
        _network.Close();
        _changes.Fire();
    }

    /// <summary>Increments for every wipe, so an adapter wedged behind a store that rejected the wipe can tell its cache is stale and local-only.</summary>
    internal int WipeGeneration { get; private set; }

    /// <summary>Shutdown only: closes the hub store after <see cref="Stop"/>. No peer task touches the log concurrently by then, but the lock still brackets it.</summary>
    public void CloseStore()
    {
        lock (_lock) _log.Dispose();
    }

    /// <summary>
    /// Clears the log and the derived tables while keeping the role and the links. The generation
    /// counter lets adapters notice the wipe.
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
        }
        _changes.Fire();
    }

    public void Publish(IEnumerable<LanEntry> list) => PublishChecked(list);

    /// <summary>False when the changed rows were not made durable; the broadcast is skipped so a failed append does not escape as an uncommitted mutation.</summary>
    public bool PublishChecked(IEnumerable<LanEntry> list)
    {
        // Entries are filtered by location and owner before the mutex is taken. If none remain,
        // the call succeeds with no effect.
        var mine = list.Where(Accepts).ToList();
        if (mine.Count == 0) return true;
        IReadOnlyList<LanEntry> changed;
        lock (_lock)
        {
            // A failed durable upsert returns false before anything is broadcast or fired. Rows
            // that did not change produce no traffic.
            if (!_log.TryUpsertAll(mine, out changed)) return false;
            if (changed.Count == 0) return true;
            // A leader broadcasts the changed rows with its sequence numbers. A non-leader marks
            // them unacknowledged and pushes them upstream if a link exists; without one they wait
            // for PushUnackedAsync after the next incremental sync.
            if (_role == LanRole.Leader)
                BroadcastLocked(changed);
            else
            {
                foreach (var e in changed) AddUnacked(e.OperationId);
                if (_upstream is { } up)
                    OfferEntriesLocked(up, "push", changed.Select(e => ((long?)null, e)));
            }
        }
        _changes.Fire();
        return true;
    }

    private bool Accepts(LanEntry e) => e.AcceptedBy(_locationId, OwnerId);

    private string OwnerId => _auths[0].Identity.OwnerId;

    private ILanAuth? AuthFor(LanAdvert ad)
        => _auths.FirstOrDefault(a => a.OwnsTag(ad.Tag) || (ad.Tag2 is { } t2 && a.OwnsTag(t2)));

    /// <summary>True when this node holds any auth for the advert's circle.</summary>
    public bool OwnsAdvert(LanAdvert ad) => AuthFor(ad) is not null;

    /// <summary>
    /// A peer counts as a bridge either by its admission level or by the identity's own bridge
    /// check.
    /// </summary>
    private static bool BridgeOf(ILanAuth auth, LanIdent peer, LanAdmission? level)
        => level is LanAdmission.BridgeLevel || auth.Identity.IsBridge(peer);

    /// <summary>
    /// The identity's admission level is passed through RankChecked together with the peer's
    /// declared surface and tier. A rejected level is never flagged as a bridge.
    /// </summary>
    private static LanAdmission? AdmitChecked(ILanAuth auth, LanIdent peer)
    {
        var level = auth.Identity.Admit(peer);
        return LanRank.RankChecked(peer.Surface, peer.Tier, level, level is not LanAdmission.Rejected && BridgeOf(auth, peer, level));
    }

    /// <summary>True when the bridge itself holds this row right now; a copy the bridge has since lost must redo the full grant on its own, not hide behind the incremental ledger.</summary>
    private bool HeldByBridgeLocked(LanEntry e)
    {
        // Only entries of this node's own origin that the bridge carries qualify. The byte
        // comparison runs against the local copy before the delta is applied.
        if (e.Origin != NodeId || !LanNativeRpc.CarriedByBridge(e)) return false;
        var held = _log.Get(e.OperationId);
        return held is not null && LanNativeRpc.SameBytes(held.EnvelopeJson, e.EnvelopeJson);
    }

    private void AddUnacked(string op) => _unacked.Add(op);

    /// <summary>
    /// Frames are cut by entry count (Batch) and bytes (BatchBytes). Entries that Split reports
    /// through the callback are recorded as oversized.
    /// </summary>
    private void OfferEntriesLocked(LanPeer to, string kind, IEnumerable<(long?, LanEntry)> items)
    {
        foreach (var frame in LanFrames.Split(kind, items, _timing.Batch, _timing.BatchBytes, e => _oversized.Add(e.OperationId)))
            to.OfferText(frame);
    }

    /// <summary>
    /// One scheduling step. Decisions are made under the mutex; connecting, leading and abdicating
    /// run after it is released.
    /// </summary>
    internal void Tick()
    {
        var now = _clock();
        LanAdvert? target = null;
        var stepDown = false;
        var lead = false;
        var abdicate = false;
        var pruned = false;
        LanAdvert? sideAd = null;
        lock (_lock)
        {
            if (_role == LanRole.Stopped) return;
            // Expired suspicions are dropped first, so a node suspected until exactly now is
            // eligible again in this tick.
            foreach (var id in _suspects.Where(kv => kv.Value <= now).Select(kv => kv.Key).ToList())
                _suspects.Remove(id);
            if (_redirectHint is { } hint && now - hint.At > _timing.SuspectMs)
                _redirectHint = null;
            // Pruning removes settled entries older than KeepSettledMs. Observers are notified
            // only when something was removed.
            if (now - _lastPrune > _timing.PruneEveryMs)
            {
                _lastPrune = now;
                pruned = _log.Prune(now - _timing.KeepSettledMs) > 0;
            }
            // Only adverts of other nodes in a circle this node holds an auth for are considered.
            var ads = _discovery.Adverts.Where(a => a.NodeId != NodeId && AuthFor(a) is not null).ToList();
            // Role decisions wait while a follow attempt is in flight. Side-link picking below
            // still runs.
            if (!_connecting)
            {
                var me = MyKey();
                switch (_role)
                {
                    case LanRole.Searching:
                        // A Searching node first looks for an unsuspected advertised leader, or
                        // for the node named by a live redirect hint.
                        target = Best(ads.Where(a => (a.Leader || _redirectHint?.Node == a.NodeId) && !_suspects.ContainsKey(a.NodeId)));
                        // With defaults, if no leader shows up by 2500 ms: lead when no candidate
                        // outranks this node. Otherwise wait for the best candidate, say B,
                        // starting at 2500; at 6500 B is suspected until 16500, and the next tick
                        // weighs the remaining candidates.
                        if (target is null && now - _startedAt >= _timing.SettleMs)
                        {
                            var best = Best(ads.Where(a => !_suspects.ContainsKey(a.NodeId)));
                            if (best is null || me > LanRank.Of(best))
                                lead = true;
                            else if (_waitingFor is { } w && w.Node == best.NodeId)
                            {
                                if (now - w.At >= _timing.LeaderWaitMs)
                                {
                                    _suspects[best.NodeId] = now + _timing.SuspectMs;
                                    _waitingFor = null;
                                }
                            }
                            else
                                _waitingFor = (best.NodeId, now);
                        }
                        break;
                    case LanRole.Leader:
                        // A leader steps down only for an unsuspected advertised leader that ranks
                        // strictly higher. FollowLeaderAsync rechecks that rank against the peer's
                        // ident.
                        target = Best(ads.Where(a => a.Leader && !_suspects.ContainsKey(a.NodeId) && LanRank.Of(a) > me));
                        stepDown = target is not null;
                        // A passive leader with no higher leader gives up leadership once any
                        // follower reports a tier above -1.
                        if (target is null && _passive && _followers.Values.Any(f => f.Tier > -1))
                            abdicate = true;
                        break;
                }
                if (target is not null) _connecting = true;
            }
            // Side-link selection sets _sideConnecting under the mutex, so only one side attempt
            // runs at a time.
            sideAd = PickSideLocked(ads, now);
            if (sideAd is not null) _sideConnecting = true;
        }
        if (pruned) _changes.Fire();
        SpreadGossip();
        if (sideAd is not null)
        {
            _ = Task.Run(async () =>
            {
                try { await SideLinkAsync(sideAd).ConfigureAwait(false); } catch (Exception) { }
            });
        }
        // Abdicating and leading are exclusive with following in a given tick; each returns before
        // a follow is started.
        if (abdicate)
        {
            Abdicate();
            return;
        }
        if (lead)
        {
            BecomeLeader();
            return;
        }
        // The follow runs in the background. Its finally clears _connecting even when the attempt
        // fails before taking the link.
        if (target is not null)
        {
            _ = Task.Run(async () =>
            {
                try { await FollowLeaderAsync(target, stepDown).ConfigureAwait(false); }
                catch (Exception) { }
                finally { lock (_lock) _connecting = false; }
            });
        }
    }

    /// <summary>
    /// Highest rank wins and ties keep the earlier advert. An empty input yields null.
    /// </summary>
    private static LanAdvert? Best(IEnumerable<LanAdvert> ads)
    {
        LanAdvert? best = null;
        foreach (var a in ads)
            if (best is null || LanRank.Of(a) > LanRank.Of(best)) best = a;
        return best;
    }

    /// <summary>
    /// Rank key built from the current tier, the start time and the node id, compared with
    /// LanRank.Of results of adverts and idents.
    /// </summary>
    private LanRank.Key MyKey() => new(MyTier(), _sinceMs, NodeId);

    /// <summary>
    /// Evaluates the charging probe on every call, so the tier can change between ticks.
    /// </summary>
    private int MyTier() => LanRank.Tier(_surface, _charging(), _passive);

    /// <summary>
    /// Only a Searching node becomes leader, so a follow that took the link in the meantime wins. A
    /// new log id starts and pending acknowledgements are dropped.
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
    /// A passive leader returns to Searching and tells each follower to redirect without naming a
    /// leader, which sends them back to searching.
    /// </summary>
    private void Abdicate()
    {
        LanPeer[] fs;
        lock (_lock)
        {
            if (_role != LanRole.Leader) return;
            _role = LanRole.Searching;
            _leaderId = null;
            _waitingFor = null;
            _log.Follow();
            _followLogId = null;
            _followLseq = 0;
            fs = _followers.Values.ToArray();
            _followers.Clear();
        }
        foreach (var f in fs)
        {
            f.Offer(new JsonObject { ["t"] = "redirect" });
            f.CloseAfterFlush();
        }
        Advertise();
        _changes.Fire();
    }

    /// <summary>
    /// Marks a node ineligible as a leader target until now plus ms.
    /// </summary>
    private void Suspect(string id, long ms)
    {
        lock (_lock) _suspects[id] = _clock() + ms;
    }

    /// <summary>
    /// Connection failures become null, so callers handle them like a timeout.
    /// </summary>
    private async Task<ILanLink?> TryConnectAsync(LanAdvert ad)
    {
        try { return await _network.ConnectAsync(ad.Host, ad.Port).ConfigureAwait(false); }
        catch (Exception) { return null; }
    }

    private static async Task<LanIdent?> ExchangeIdentAsync(LanSecureLink secure, JsonObject mine)
    {
        try { await secure.SendAsync(mine).ConfigureAwait(false); }
        catch (IOException) { return null; }
        return await ReceiveIdentAsync(secure).ConfigureAwait(false);
    }

    /// <summary>
    /// Null for a closed stream or an unparsable ident. The certificate from the secure link
    /// replaces whatever the ident carried.
    /// </summary>
    private static async Task<LanIdent?> ReceiveIdentAsync(LanSecureLink secure)
    {
        var msg = await secure.ReceiveAsync().ConfigureAwait(false);
        if (msg is null) return null;
        return LanIdent.FromJson(msg) is { } ident ? ident with { Cert = secure.Peer } : null;
    }

    /// <summary>
    /// Client side of following: connect, secure handshake, ident exchange, admission and rank
    /// checks, then the read loop. Each early failure closes what is open and suspects the target.
    /// </summary>
    private async Task FollowLeaderAsync(LanAdvert ad, bool stepDown)
    {
        var t = _timing;
        // Each handshake stage is bounded by HandshakeMs through LanAsync.Within.
        var (_, link) = await LanAsync.Within(t.HandshakeMs, () => TryConnectAsync(ad), null, l => l?.Close()).ConfigureAwait(false);
        if (link is null)
        {
            Suspect(ad.NodeId, t.SuspectMs);
            return;
        }
        var auth = AuthFor(ad);
        if (auth is null)
        {
            link.Close();
            Suspect(ad.NodeId, t.SuspectMs);
            return;
        }
        var (_, hs) = await LanAsync.Within(t.HandshakeMs, () => auth.ClientAsync(link, _rnd), link.Close, null).ConfigureAwait(false);
        var secure = hs?.SecureLink;
        if (secure is null)
        {
            link.Close();
            Suspect(ad.NodeId, t.SuspectMs);
            return;
        }
        var mine = MyIdent(auth, false);
        var (_, peer) = await LanAsync.Within(t.HandshakeMs, () => ExchangeIdentAsync(secure, mine), secure.Close, null).ConfigureAwait(false);
        var level = peer is null ? null : AdmitChecked(auth, peer);
        // The answering peer must be the advertised node and must be admitted. Anything else is
        // suspected for the full SuspectMs.
        if (peer is null || peer.NodeId != ad.NodeId || level is null or LanAdmission.Rejected)
        {
            secure.Close();
            Suspect(ad.NodeId, t.SuspectMs);
            return;
        }
        // A peer that is not leading right now is suspected only for RetryMs, so it is tried again
        // soon.
        if (!peer.Leader)
        {
            secure.Close();
            Suspect(ad.NodeId, t.RetryMs);
            return;
        }
        // When stepping down, the peer must strictly outrank this node by its own ident, not only
        // by its advert.
        if (stepDown && new LanRank.Key(peer.Tier, peer.SinceMs, peer.NodeId) <= MyKey())
        {
            secure.Close();
            Suspect(ad.NodeId, t.SuspectMs);
            return;
        }
        var up = new LanPeer(peer.NodeId, secure, peer.Tier, peer, BridgeOf(auth, peer, level), auth, level);
        LanPeer[] dropped;
        string? logId;
        long lseq;
        lock (_lock)
        {
            // Only a Searching node, or a leader that is stepping down, takes the link. A node
            // that became follower or stopped meanwhile discards it.
            var take = _role switch
            {
                LanRole.Searching => true,
                LanRole.Leader => stepDown,
                _ => false,
            };
            if (!take)
            {
                secure.Close();
                return;
            }
            dropped = _followers.Values.ToArray();
            _followers.Clear();
            // A former leader resets the follow cursor so that its own log id is not sent as the
            // one it follows.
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
            logId = _followLogId;
            lseq = _followLseq;
        }
        // Former followers are sent to the new leader by name and closed after their queues flush.
        foreach (var f in dropped)
        {
            f.Offer(new JsonObject { ["t"] = "redirect", ["leader"] = peer.NodeId });
            f.CloseAfterFlush();
        }
        Advertise();
        _changes.Fire();
        up.StartWriter(t.PingMs);
        // The leader compares the log id with its own: a match gives an incremental sync from
        // lseq, and a missing or different id gives a full one.
        var sync = new JsonObject { ["t"] = "sync", ["lseq"] = lseq };
        if (logId is not null) sync["logId"] = logId;
        up.Offer(sync);
        if (auth.Gossip is { } gossip) up.Offer(gossip.Snapshot());
        // The feed uses the upstream only when it is a recognized bridge with the feed-v1 cap and
        // this node subscribes to feed kinds. An existing side link is then closed.
        var feedUp = _feedKinds.Count > 0 && peer.Surface == "bridge" && peer.HasCap("feed-v1") && up.IsBridge;
        if (feedUp)
        {
            LanPeer? oldSide;
            lock (_lock)
            {
                _feedViaUpstream = true;
                _feedUpstreamNode = peer.NodeId;
                oldSide = _side;
                _side = null;
            }
            oldSide?.Close();
            up.Offer(FeedSub());
            if (DocsFrom(peer)) up.Offer(DocSub());
        }
        var full = false;
        var received = new HashSet<string>(StringComparer.Ordinal);
        var redirectedAway = false;
        var reading = true;
        try
        {
        while (reading)
        {
            // A link silent for DeadMs is closed and the loop ends.
            var (_, msg) = await LanAsync.Within(t.DeadMs, secure.ReceiveAsync, secure.Close, null).ConfigureAwait(false);
            if (msg is null) break;
            switch (JsonText.Str(msg, "t"))
            {
                case "state":
                    // A state frame opens a sync. A full sync resets the cursor and the set of
                    // operation ids received in this sync.
                    full = LanJson.LanBool(msg, "full") ?? false;
                    received.Clear();
                    if (full) lock (_lock) _followLseq = 0;
                    break;
                case "delta":
                {
                    // Kitchen-level upstreams may only send entries of other origins, entries
                    // already known here, or entries the auth approves. Lower levels are limited
                    // to entries admitted from that node.
                    var items = DecodeDelta(msg);
                    bool changed;
                    lock (_lock)
                    {
                        IReadOnlyList<(long N, LanEntry E)> allowed = up.Level switch
                        {
                            LanAdmission.FullLevel or LanAdmission.BridgeLevel => items,
                            LanAdmission.KitchenLevel => items.Where(x => x.E.Origin != up.NodeId || _log.StateOf(x.E.OperationId).HasValue || auth.KitchenEntryOk(x.E, secure.Peer)).ToList(),
                            _ => items.Where(x => x.E.AdmittedFrom(up.NodeId)).ToList(),
                        };
                        // Held ids are computed before the upsert, so the bridge's bytes are
                        // compared with the copy this node had.
                        var held = up.Level is LanAdmission.BridgeLevel
                            ? allowed.Where(x => HeldByBridgeLocked(x.E)).Select(x => x.E.OperationId).ToList()
                            : new List<string>();
                        var upserted = _log.UpsertAll(allowed.Select(x => x.E).Where(Accepts));
                        foreach (var id in held) _bridgeHeld.Add(id);
                        if (up.IsBridge)
                            _log.MarkBridge(allowed.Select(x => x.E.OperationId).ToList(), up.NodeId);
                        // State is read after the upsert. An acknowledgement counts only if the
                        // incoming state ranks at least as high as the local one; an unknown
                        // operation ranks 0.
                        foreach (var (n, e) in allowed)
                        {
                            var have = _log.StateOf(e.OperationId);
                            if ((have is { } s ? LanEntryStates.Rank(s) : 0) <= LanEntryStates.Rank(e.State))
                            {
                                _unacked.Remove(e.OperationId);
                                received.Add(e.OperationId);
                            }
                            // The cursor advances to the highest n seen, including entries
                            // rejected by Accepts, so they are not requested again.
                            if (n > _followLseq) _followLseq = n;
                        }
                        changed = upserted.Count > 0 || allowed.Count > 0;
                    }
                    if (changed) _changes.Fire();
                    break;
                }
                // End of a sync. After a full sync, entries the leader did not send are pushed,
                // limited to the bridge when the upstream is one; after an incremental sync, only
                // unacknowledged entries are pushed.
                case "synced":
                    lock (_lock)
                    {
                        _followLogId = JsonText.Str(msg, "logId");
                        if (LanJson.LanLong(msg, "lseq") is { } n && n > _followLseq) _followLseq = n;
                    }
                    if (full)
                        await PushMissingAsync(up, received, up.IsBridge ? up.NodeId : null).ConfigureAwait(false);
                    else
                        await PushUnackedAsync(up).ConfigureAwait(false);
                    full = false;
                    received.Clear();
                    break;
                // Reading stops. A named leader other than this node becomes a redirect hint for
                // the next Searching tick.
                case "redirect":
                    redirectedAway = true;
                    reading = false;
                    if (JsonText.Str(msg, "leader") is { Length: > 0 } next && next != NodeId)
                        lock (_lock) _redirectHint = (next, _clock());
                    break;
                case "feed":
                case "feed.same":
                case "feed.err":
                    if (feedUp) OnFeedFrame(msg, peer.NodeId);
                    break;
                case "doc":
                case "doc.gone":
                case "doc.err":
                    if (feedUp && DocsFrom(peer)) OnDocFrame(msg, peer.NodeId);
                    break;
                case "gossip":
                    OnGossip(up, msg);
                    break;
                case "ident":
                    // A refreshed ident that fails admission ends the session.
                    if (!Recheck(up, msg)) reading = false;
                    break;
                case "kds.draft":
                    if (msg["draft"] is JsonObject draft) KdsDraftReceived?.Invoke(draft);
                    break;
            }
        }
        }
        finally
        {
        up.Close();
        lock (_lock)
        {
            if (feedUp && _feedUpstreamNode == peer.NodeId)
            {
                _feedViaUpstream = false;
                _feedUpstreamNode = null;
            }
            if (ReferenceEquals(_upstream, up))
            {
                _upstream = null;
                _leaderId = null;
                if (_role == LanRole.Follower) _role = LanRole.Searching;
                _suspects[ad.NodeId] = _clock() + t.RetryMs;
            }
            if (redirectedAway) _suspects[ad.NodeId] = _clock() + t.RetryMs;
        }
        Advertise();
        _changes.Fire();
        }
    }

    /// <summary>
    /// Server side: handshake, ident check, and then either registration as a follower or a
    /// redirect when this node is not leading.
    /// </summary>
    private async Task ServeAsync(ILanLink link)
    {
        var t = _timing;
        var (_, (auth, hs)) = await LanAsync.Within(t.HandshakeMs, () => ServerHandshakeAsync(link), link.Close, null).ConfigureAwait(false);
        var secure = hs?.SecureLink;
        if (auth is null || secure is null)
        {
            link.Close();
            return;
        }
        var (_, peer) = await LanAsync.Within(t.HandshakeMs, () => ReceiveIdentAsync(secure), secure.Close, null).ConfigureAwait(false);
        var level = peer is null ? null : AdmitChecked(auth, peer);
        // Links from itself, idents flagged as side links, and unadmitted peers are closed without
        // reply.
        if (peer is null || peer.NodeId == NodeId || peer.Side || level is null or LanAdmission.Rejected)
        {
            secure.Close();
            return;
        }
        try
        {
            // This node's ident is sent only after the peer was admitted.
            await secure.SendAsync(MyIdent(auth, false)).ConfigureAwait(false);
        }
        catch (IOException)
        {
            secure.Close();
            return;
        }
        var p = new LanPeer(peer.NodeId, secure, peer.Tier, peer, BridgeOf(auth, peer, level), auth, level);
        string? leader = null;
        var accepted = false;
        LanPeer? replaced = null;
        lock (_lock)
        {
            // Only a leader registers followers. The link it replaces is closed after the mutex is
            // released.
            if (_role == LanRole.Leader)
            {
                _followers.TryGetValue(peer.NodeId, out replaced);
                _followers[peer.NodeId] = p;
                accepted = true;
            }
            else
                leader = _leaderId;
        }
        replaced?.Close();
        // A non-leader answers with a redirect naming its leader when it knows one, then closes.
        if (!accepted)
        {
            var redirect = new JsonObject { ["t"] = "redirect" };
            if (leader is not null) redirect["leader"] = leader;
            try { await secure.SendAsync(redirect).ConfigureAwait(false); } catch (IOException) { }
            secure.Close();
            return;
        }
        p.StartWriter(t.PingMs);
        if (auth.Gossip is { } gossip) p.Offer(gossip.Snapshot());
        _changes.Fire();
        var serving = true;
        while (serving)
        {
            var (_, msg) = await LanAsync.Within(t.DeadMs, secure.ReceiveAsync, secure.Close, null).ConfigureAwait(false);
            if (msg is null) break;
            switch (JsonText.Str(msg, "t"))
            {
                case "sync":
                    await ServeSyncAsync(p, msg).ConfigureAwait(false);
                    break;
                // Service-level peers cannot push. Bridge pushes are limited to open entries,
                // kitchens to their own approved entries, and other levels to entries admitted
                // from that peer.
                case "push":
                {
                    var lvl = p.Level;
                    if (lvl is LanAdmission.ServiceLevel) break;
                    var list = DecodeEntries(msg).Where(e => Accepts(e) && lvl switch
                    {
                        LanAdmission.BridgeLevel => e.IsOpen,
                        LanAdmission.KitchenLevel => e.Origin == peer.NodeId && auth.KitchenEntryOk(e, secure.Peer),
                        _ => e.AdmittedFrom(peer.NodeId),
                    }).ToList();
                    var changed = false;
                    lock (_lock)
                    {
                        // Only a leader applies pushes. A push that arrives after leadership was
                        // lost is dropped.
                        if (_role == LanRole.Leader)
                        {
                            var upserted = _log.UpsertAll(list);
                            var changedIds = upserted.Select(c => c.OperationId).ToHashSet(StringComparer.Ordinal);
                            var echo = new List<(long, LanEntry)>();
                            // Entries that changed nothing are echoed back with their sequence
                            // number, so the pusher sees them in a delta and clears them from its
                            // unacknowledged set.
                            foreach (var e in list.Where(x => !changedIds.Contains(x.OperationId)))
                            {
                                if (_log.LseqFor(e.OperationId) is { } n && _log.Get(e.OperationId) is { } held)
                                    echo.Add((n, held));
                            }
                            if (echo.Count > 0)
                                OfferEntriesLocked(p, "delta", echo.Select(x => ((long?)x.Item1, x.Item2)));
                            if (upserted.Count > 0) BroadcastLocked(upserted);
                            changed = true;
                        }
                    }
                    if (changed) _changes.Fire();
                    break;
                }
                case "yield.ready":
                    OnYieldReady(p, msg);
                    break;
                case "gossip":
                    OnGossip(p, msg);
                    break;
                case "ident":
                    if (!Recheck(p, msg)) serving = false;
                    break;
                case "kds.draft":
                    OnKdsDraft(p, msg);
                    break;
            }
        }
        // Removal happens only if this exact peer is still registered, so a newer link from the
        // same node survives.
        p.Close();
        lock (_lock)
        {
            if (_followers.TryGetValue(peer.NodeId, out var cur) && ReferenceEquals(cur, p))
                _followers.Remove(peer.NodeId);
        }
        _changes.Fire();
    }

    /// <summary>
    /// Drafts are accepted only from full-level peers, raised locally, and relayed to every other
    /// follower.
    /// </summary>
    private void OnKdsDraft(LanPeer from, JsonObject msg)
    {
        if (from.Level is not LanAdmission.FullLevel || msg["draft"] is not JsonObject draft) return;
        KdsDraftReceived?.Invoke(draft);
        lock (_lock)
        {
            foreach (var f in _followers.Values)
                if (!ReferenceEquals(f, from)) f.Offer(msg);
        }
    }

    public event Action<JsonObject>? KdsDraftReceived;

    /// <summary>
    /// The draft is deep-cloned before being wrapped. A leader fans it out to followers; otherwise
    /// it goes upstream if connected, or nowhere.
    /// </summary>
    public void PublishKdsDraft(JsonObject draft)
    {
        var msg = new JsonObject { ["t"] = "kds.draft", ["draft"] = draft.DeepClone() };
        lock (_lock)
        {
            if (_role == LanRole.Leader)
            {
                foreach (var f in _followers.Values) f.Offer(msg);
                return;
            }
            _upstream?.Offer(msg);
        }
    }

    /// <summary>
    /// Only entries with a log sequence are sent. Followers in a paged sync are skipped because the
    /// paging reads those rows from the log.
    /// </summary>
    private void BroadcastLocked(IReadOnlyList<LanEntry> changed)
    {
        var items = new List<(long?, LanEntry)>();
        foreach (var e in changed)
            if (_log.LseqFor(e.OperationId) is { } n) items.Add((n, e));
        if (items.Count == 0) return;
        var to = _followers.Values.Where(f => !f.Syncing).ToList();
        if (to.Count == 0) return;
        foreach (var frame in LanFrames.Split("delta", items, _timing.Batch, _timing.BatchBytes, e => _oversized.Add(e.OperationId)))
            foreach (var f in to) f.OfferText(frame);
    }

    /// <summary>
    /// The sync is full when the requested log id differs, and then starts at 0. Example: same log,
    /// cursor 500, log at 700 gives one page of 200 entries, which is under 256, so synced follows
    /// at once.
    /// </summary>
    private async Task ServeSyncAsync(LanPeer p, JsonObject msg)
    {
        string? logId;
        long after;
        lock (_lock)
        {
            if (_role != LanRole.Leader) return;
            logId = _log.LogId;
            var full = JsonText.Str(msg, "logId") != logId;
            after = full ? 0 : LanJson.LanLong(msg, "lseq") ?? 0;
            p.Syncing = true;
            p.Offer(new JsonObject { ["t"] = "state", ["logId"] = logId, ["lseq"] = _log.Lseq, ["full"] = full });
        }
        try
        {
            while (true)
            {
                lock (_lock)
                {
                    // Losing leadership or switching log id mid-sync ends it silently. The finally
                    // clears Syncing.
                    if (_role != LanRole.Leader || _log.LogId != logId) return;
                    var page = _log.TrySince(after, 256);
                    // A null page ends the sync by closing the follower.
                    if (page is null)
                    {
                        p.Close();
                        return;
                    }
                    OfferEntriesLocked(p, "delta", page.Select(x => ((long?)x.Item1, x.Item2)));
                    if (page.Count < 256)
                    {
                        p.Offer(new JsonObject { ["t"] = "synced", ["logId"] = _log.LogId, ["lseq"] = _log.Lseq });
                        p.Syncing = false;
                        return;
                    }
                    after = page[page.Count - 1].Item1;
                }
                // Before the next page, the follower's backlog must drop below SyncBacklogBytes
                // within DeadMs, otherwise it is closed.
                if (!await p.WaitBelowAsync(SyncBacklogBytes, _timing.DeadMs).ConfigureAwait(false))
                {
                    p.Close();
                    return;
                }
            }
        }
        finally
        {
            lock (_lock) p.Syncing = false;
        }
    }

    /// <summary>
    /// Pages the local log (filtered by the bridge id when given) and pushes entries the full sync
    /// did not deliver, marking them unacknowledged. A null page or a stalled backlog stops early.
    /// </summary>
    private async Task PushMissingAsync(LanPeer up, HashSet<string> received, string? bridge)
    {
        long after = 0;
        while (true)
        {
            lock (_lock)
            {
                var page = _log.TryPage(after, 256, bridge);
                if (page is null) return;
                var missing = page.Where(x => !received.Contains(x.Item2.OperationId)).Select(x => x.Item2).ToList();
                foreach (var entry in missing) AddUnacked(entry.OperationId);
                OfferEntriesLocked(up, "push", missing.Select(e => ((long?)null, e)));
                if (page.Count < 256) return;
                after = page[page.Count - 1].Item1;
            }
            if (!await up.WaitBelowAsync(SyncBacklogBytes, _timing.DeadMs).ConfigureAwait(false)) return;
        }
    }

    /// <summary>
    /// Works from a snapshot of the ids. Entries missing from the log are skipped, and each chunk
    /// of 256 waits on the backlog before the next.
    /// </summary>
    private async Task PushUnackedAsync(LanPeer up)
    {
        List<string> ids;
        lock (_lock) ids = _unacked.ToList();
        foreach (var chunk in ids.Chunk(256))
        {
            lock (_lock)
            {
                var entries = chunk.Select(_log.Get).OfType<LanEntry>().ToList();
                OfferEntriesLocked(up, "push", entries.Select(e => ((long?)null, e)));
            }
            if (!await up.WaitBelowAsync(SyncBacklogBytes, _timing.DeadMs).ConfigureAwait(false)) return;
        }
    }

    /// <summary>
    /// A leader hands over to a bridge follower when YieldToBridge agrees. The bridge counts as
    /// caught up only if it reports this log id and the current sequence.
    /// </summary>
    private void OnYieldReady(LanPeer p, JsonObject msg)
    {
        LanPeer[] dropped;
        lock (_lock)
        {
            if (_role != LanRole.Leader || !p.IsBridge || p.Ident is not { } ident) return;
            var logId = JsonText.Str(msg, "logId");
            var caughtUp = logId is not null && logId == _log.LogId && LanJson.LanLong(msg, "lseq") == _log.Lseq;
            if (!LanRank.YieldToBridge(MyTier(), _caps, ident.Surface, ident.Tier, caughtUp, LanJson.LanBool(msg, "diskOk") ?? false))
                return;
            _role = LanRole.Searching;
            _leaderId = null;
            _waitingFor = null;
            // The hint lets the next Searching tick connect to the bridge before its advert shows
            // it as leader.
            _redirectHint = (p.NodeId, _clock());
            _log.Follow();
            _followLogId = null;
            _followLseq = 0;
            dropped = _followers.Values.ToArray();
            _followers.Clear();
        }
        foreach (var f in dropped)
        {
            f.Offer(new JsonObject { ["t"] = "redirect", ["leader"] = p.NodeId });
            f.CloseAfterFlush();
        }
        Advertise();
        _changes.Fire();
    }

    /// <summary>
    /// A side link is picked only when this node subscribes to feeds, has no side link or attempt
    /// running, gets no feed via the upstream, is past its retry time, and is leading or following
    /// with no follow attempt in flight.
    /// </summary>
    private LanAdvert? PickSideLocked(List<LanAdvert> ads, long now)
    {
        if (_feedKinds.Count == 0 || _side is not null || _sideConnecting || _feedViaUpstream || now < _sideRetryAt)
            return null;
        if (_role is not (LanRole.Leader or LanRole.Follower) || _connecting)
            return null;
        // A follower excludes its own leader, whose link is already the upstream.
        return Best(ads.Where(a => a.Bridge && a.Feed && (_role != LanRole.Follower || a.NodeId != _leaderId)));
    }

    /// <summary>
    /// Like following, but the ident is flagged as a side link and the peer must be a recognized
    /// bridge with feed-v1. Only feed, doc, gossip and ident frames are handled.
    /// </summary>
    private async Task SideLinkAsync(LanAdvert ad)
    {
        var t = _timing;
        LanPeer? side = null;
        var established = false;
        try
        {
            var (_, link) = await LanAsync.Within(t.HandshakeMs, () => TryConnectAsync(ad), null, l => l?.Close()).ConfigureAwait(false);
            if (link is null) return;
            var auth = AuthFor(ad);
            if (auth is null)
            {
                link.Close();
                return;
            }
            var (_, hs) = await LanAsync.Within(t.HandshakeMs, () => auth.ClientAsync(link, _rnd), link.Close, null).ConfigureAwait(false);
            var secure = hs?.SecureLink;
            if (secure is null)
            {
                link.Close();
                return;
            }
            var mine = MyIdent(auth, true);
            var (_, peer) = await LanAsync.Within(t.HandshakeMs, () => ExchangeIdentAsync(secure, mine), secure.Close, null).ConfigureAwait(false);
            var level = peer is null ? null : AdmitChecked(auth, peer);
            if (peer is null || peer.NodeId != ad.NodeId || level is null or LanAdmission.Rejected
                || peer.Surface != "bridge" || !peer.HasCap("feed-v1") || !BridgeOf(auth, peer, level))
            {
                secure.Close();
                return;
            }
            side = new LanPeer(peer.NodeId, secure, peer.Tier, peer, true, auth, level);
            lock (_lock)
            {
                // Stop, a feed moved to the upstream, or another side link made meanwhile all
                // discard this one.
                if (_role == LanRole.Stopped || _feedViaUpstream || _side is not null)
                {
                    secure.Close();
                    side = null;
                    return;
                }
                _side = side;
            }
            established = true;
            _changes.Fire();
            side.StartWriter(t.PingMs);
            side.Offer(FeedSub());
            var docs = DocsFrom(peer);
            if (docs) side.Offer(DocSub());
            if (auth.Gossip is { } gossip) side.Offer(gossip.Snapshot());
            while (true)
            {
                var (_, msg) = await LanAsync.Within(t.DeadMs, secure.ReceiveAsync, secure.Close, null).ConfigureAwait(false);
                if (msg is null) break;
                var kind = JsonText.Str(msg, "t");
                if (kind is "feed" or "feed.same" or "feed.err")
                    OnFeedFrame(msg, peer.NodeId);
                else if (docs && LanOrderDocStore.IsFrame(kind))
                    OnDocFrame(msg, peer.NodeId);
                else if (kind == "gossip")
                    OnGossip(side, msg);
                else if (kind == "ident" && !Recheck(side, msg))
                    break;
            }
        }
        finally
        {
            side?.Close();
            lock (_lock)
            {
                if (side is not null && ReferenceEquals(_side, side)) _side = null;
                _sideConnecting = false;
                // The next attempt waits RetryMs after a link that was established and SuspectMs
                // after a failed one.
                _sideRetryAt = _clock() + (established ? t.RetryMs : t.SuspectMs);
            }
            if (established) _changes.Fire();
        }
    }

    private void OnFeedFrame(JsonObject msg, string from)
    {
        bool changed;
        lock (_lock) changed = _feed.Accept(msg, _clock(), from);
        if (changed) _changes.Fire();
    }

    /// <summary>
    /// Order docs are requested only when the peer has the order-doc-v1 cap and this node
    /// subscribes to orders-open.
    /// </summary>
    private bool DocsFrom(LanIdent peer) => peer.HasCap("order-doc-v1") && _feedKinds.Contains("orders-open");

    private void OnDocFrame(JsonObject msg, string from)
    {
        bool changed;
        lock (_lock) changed = _docs.Accept(msg, _clock(), from);
        if (changed) _changes.Fire();
    }

    private JsonObject DocSub()
    {
        lock (_lock) return LanOrderDocStore.Sub(_docs.Have());
    }

    /// <summary>
    /// Sends the subscribed kinds plus the versions already held for those kinds. Held kinds that
    /// are not subscribed are left out.
    /// </summary>
    private JsonObject FeedSub()
    {
        var kinds = new JsonArray();
        foreach (var k in _feedKinds) kinds.Add(k);
        var have = new JsonObject();
        lock (_lock)
        {
            foreach (var (kind, version) in _feed.Have())
                if (_feedKinds.Contains(kind)) have[kind] = version;
        }
        return new JsonObject { ["t"] = "feed.sub", ["kinds"] = kinds, ["have"] = have };
    }

    /// <summary>
    /// Side idents never claim leadership, and a log id is included only while leading.
    /// </summary>
    private JsonObject MyIdent(ILanAuth auth, bool side = false)
    {
        lock (_lock)
        {
            var lead = !side && _role == LanRole.Leader;
            return new LanIdent(NodeId, _surface, MyTier(), _sinceMs, lead, lead ? _log.LogId : null,
                auth.Identity.Grant(), _caps, side, auth.Identity.Chain(), (LanPeerCert?)null).ToJson();
        }
    }

    /// <summary>
    /// Every live link: followers, then the upstream and side link when present.
    /// </summary>
    private List<LanPeer> AllPeersLocked()
    {
        var all = _followers.Values.ToList();
        if (_upstream is { } up) all.Add(up);
        if (_side is { } side) all.Add(side);
        return all;
    }

    /// <summary>
    /// Change detection over gossip fingerprints: when an auth's fingerprint changes, its
    /// snapshot is offered to that auth's peers and every peer is rechecked.
    /// </summary>
    private void SpreadGossip()
    {
        var any = false;
        foreach (var auth in _auths)
        {
            if (auth.Gossip is not { } gossip) continue;
            var fp = gossip.Fingerprint();
            List<LanPeer> peers;
            lock (_lock)
            {
                // The first fingerprint seen for an auth is only recorded, not treated as a
                // change.
                var changed = _gossipFp.TryGetValue(auth, out var old) && old != fp;
                _gossipFp[auth] = fp;
                if (!changed) continue;
                peers = AllPeersLocked().Where(p => ReferenceEquals(p.Auth, auth)).ToList();
            }
            any = true;
            var snap = gossip.Snapshot();
            foreach (var p in peers) p.Offer(snap);
        }
        if (!any) return;
        List<LanPeer> all;
        lock (_lock) all = AllPeersLocked();
        // After any change every peer is rechecked, not only those of the changed auth, and a
        // rejected peer is closed after a flush.
        foreach (var p in all) Recheck(p, null);
        _changes.Fire();
    }

    /// <summary>
    /// Gossip the auth accepts triggers a recheck of all peers, then SpreadGossip forwards it if
    /// the local fingerprint changed.
    /// </summary>
    private void OnGossip(LanPeer p, JsonObject msg)
    {
        if (p.Auth?.Gossip is not { } gossip || !gossip.Accept(p.NodeId, msg)) return;
        List<LanPeer> peers;
        lock (_lock) peers = AllPeersLocked();
        foreach (var q in peers) Recheck(q, null);
        SpreadGossip();
        _changes.Fire();
    }

    /// <summary>
    /// With no message, the stored ident is re-admitted. With an ident frame, the new ident must
    /// keep the node id and takes the link's certificate. Peers without an auth always pass.
    /// </summary>
    private bool Recheck(LanPeer p, JsonObject? msg)
    {
        var auth = p.Auth;
        if (auth is null) return true;
        LanIdent? ident;
        if (msg is not null)
        {
            var raw = LanIdent.FromJson(msg);
            ident = raw?.NodeId == p.NodeId ? raw with { Cert = p.Link.Peer } : null;
        }
        else ident = p.Ident;
        var level = ident is null ? null : AdmitChecked(auth, ident);
        if (ident is null || level is null or LanAdmission.Rejected)
        {
            // A periodic recheck lets queued frames drain before closing. A bad ident frame closes
            // at once.
            if (msg is null) p.CloseAfterFlush();
            else p.Close();
            return false;
        }
        p.Ident = ident;
        p.Level = level;
        p.IsBridge = BridgeOf(auth, ident, level);
        if (msg is not null) _changes.Fire();
        return true;
    }

    /// <summary>
    /// The auth is chosen by the hello's version field. An unknown version is denied as unknown_key
    /// when it is 1, else as unsupported_version.
    /// </summary>
    private async Task<(ILanAuth?, LanHandshakeResult?)> ServerHandshakeAsync(ILanLink link)
    {
        var (closed, hello) = await LanHandshake.ReceiveHelloAsync(link).ConfigureAwait(false);
        if (closed || hello is null)
        {
            link.Close();
            return (null, LanHandshake.Fail(closed ? "closed" : "protocol"));
        }
        var v = LanJson.LanInt(hello, "v");
        var auth = _auths.FirstOrDefault(a => a.Version == v);
        if (auth is null)
        {
            var r = await LanHandshake.DenyAsync(link, v == 1 ? "unknown_key" : "unsupported_version").ConfigureAwait(false);
            return (null, r);
        }
        var res = await auth.ServerAsync(link, hello, _rnd).ConfigureAwait(false);
        return (auth, res);
    }

    internal static JsonObject Push(IEnumerable<LanEntry> list)
    {
        var arr = new JsonArray();
        foreach (var e in list) arr.Add(e.ToJson());
        return new JsonObject { ["t"] = "push", ["entries"] = arr };
    }

    /// <summary>
    /// Each entry's JSON gets an n field carrying its log sequence, which DecodeDelta reads back.
    /// </summary>
    internal static JsonObject Delta(IEnumerable<(long N, LanEntry E)> items)
    {
        var arr = new JsonArray();
        foreach (var (n, e) in items)
        {
            var o = e.ToJson();
            o["n"] = n;
            arr.Add(o);
        }
        return new JsonObject { ["t"] = "delta", ["entries"] = arr };
    }

    /// <summary>
    /// Entries that are not objects or fail to parse are dropped. A missing entries array yields an
    /// empty list.
    /// </summary>
    internal static IReadOnlyList<LanEntry> DecodeEntries(JsonObject msg)
    {
        var arr = msg["entries"] as JsonArray ?? [];
        return arr.OfType<JsonObject>().Select(LanEntry.FromJson).OfType<LanEntry>().ToList();
    }

    /// <summary>
    /// An entry without n gets sequence 0, which never advances the follow cursor.
    /// </summary>
    internal static IReadOnlyList<(long N, LanEntry E)> DecodeDelta(JsonObject msg)
    {
        var arr = msg["entries"] as JsonArray ?? [];
        var list = new List<(long, LanEntry)>();
        foreach (var o in arr.OfType<JsonObject>())
        {
            var e = LanEntry.FromJson(o);
            if (e is not null) list.Add((LanJson.LanLong(o, "n") ?? 0, e));
        }
        return list;
    }

    /// <summary>
    /// Nothing is advertised before an endpoint exists or after Stop. A log id is included only
    /// while leading.
    /// </summary>
    private void Advertise()
    {
        lock (_lock)
        {
            if (_endpoint is not { } ep || _role == LanRole.Stopped) return;
            var lead = _role == LanRole.Leader;
            _discovery.Advertise(new LanAdvert(NodeId, _advertTag, ep.Host, ep.Port,
                MyTier(), _sinceMs, lead, lead ? _log.LogId : null, Tag2: _advertTag2));
        }
    }

    /// <summary>
    /// All times in milliseconds. Batch caps entries per frame and BatchBytes caps the frame size
    /// at 1 MiB.
    /// </summary>
    public sealed record Timing
    {
        public long TickMs { get; init; } = 500;
        public long SettleMs { get; init; } = 2500;
        public long LeaderWaitMs { get; init; } = 4000;
        public long SuspectMs { get; init; } = 10000;
        public long RetryMs { get; init; } = 1000;
        public long PingMs { get; init; } = 3000;
        public long DeadMs { get; init; } = 10000;
        public long HandshakeMs { get; init; } = 5000;
        public long KeepSettledMs { get; init; } = 86_400_000;
        public long PruneEveryMs { get; init; } = 600_000;
        public int Batch { get; init; } = 200;
        public int BatchBytes { get; init; } = 1 << 20;

        /// <summary>
        /// Batch and BatchBytes also keep their defaults. Example with k = 0.1: TickMs 50, SettleMs
        /// 250, SuspectMs 1000. With k = 0.0001, TickMs would truncate to 0, so Math.Max raises it
        /// to 1.
        /// </summary>
        public static Timing Scaled(double k)
        {
            // Only round-trip timings scale; KeepSettledMs and PruneEveryMs are age policies
            // and keep their defaults.
            long S(long v) => Math.Max(1, (long)(v * k));
            var d = new Timing();
            return d with
            {
                TickMs = S(d.TickMs), SettleMs = S(d.SettleMs), LeaderWaitMs = S(d.LeaderWaitMs), SuspectMs = S(d.SuspectMs),
                RetryMs = S(d.RetryMs), PingMs = S(d.PingMs), DeadMs = S(d.DeadMs), HandshakeMs = S(d.HandshakeMs),
            };
        }
    }

}
