/*
 * Keeps track of one bridge on the local network that belongs to the same group, with a background
 * loop and an on-demand search. Start runs LoopAsync, which calls CycleAsync once per CycleMs or
 * sooner after Kick. A cycle first probes the best owned mDNS bridge claim, or re-probes the
 * remembered bridge, and falls back to SearchOnceAsync. That search merges the cache, registry
 * addresses and mDNS hints and hands probing to BridgeSearch.RunAsync. Each probe connects, tries
 * the auths from the highest version down, swaps identities and classifies the peer. _found,
 * _wake, _cts and _netHandler are shared under _lock, and the cache lives in a JSON file or in
 * memory.
 */
using System.Net.NetworkInformation;
using System.Text.Json.Nodes;


namespace Garvora.Sync;

/// <summary>
/// Sucht im LAN eine Bridge derselben Gruppe: zuerst über eigene mDNS-Anzeigen, sonst über Cache, Registry und Subnetz-Scan. Jeder Kandidat wird per Handshake geprobt, ein Treffer wird gemerkt und regelmäßig neu geprüft.
/// </summary>
public sealed partial class LanBridgeFinder : IDisposable {
    public sealed record Options {
        public long CycleMs { get; init; } = 60000;
        public long ReprobeMs { get; init; } = 60000;
        public long AdvertTtlMs { get; init; } = 150000;
        public long ConfirmMdnsEveryMs { get; init; } = 600000;
        public long RegistryRefreshMs { get; init; } = 600000;
        public int MaxConfirmed { get; init; } = 8;
        public int Port { get; init; } = 9130;
        public int MaxParallel { get; init; } = 32;
        public long ScanCooldownMs { get; init; } = 600000;
        public Action<string>? Log { get; init; }
    }

    public IReadOnlyList<LanAdvert> Adverts {
        get {
            lock (_lock) {
                Found? f = _found;
                // The remembered bridge drops out of this list once its last successful probe is
                // older than AdvertTtlMs. With the defaults, a bridge probed at 0 is listed until
                // 150000, and re-probes every 60000 keep it listed.
                if (f == null || _clock() - f.ProbedAt > _opt.AdvertTtlMs)
                    return Array.Empty<LanAdvert>();
                return new[] { f.Advert };
            }
        }
    }
    public BridgeSearchOutcome? LastOutcome { get; private set; }

    private readonly string _nodeId, _surface;
    private readonly IReadOnlyList<ILanAuth> _auths;
    private readonly ILanDiscovery _mdns;
    private readonly IBridgeProbeConnector _connector;
    private readonly string? _cacheFile;
    private readonly Func<CancellationToken, Task<IReadOnlyList<string>>>? _registry;
    private readonly Func<IReadOnlyList<LanNetIface>> _interfaces;
    private readonly Func<long> _clock;
    private readonly Options _opt;
    private readonly ILanRandom _rnd;
    private readonly long _since;

    private readonly object _lock = new();
    private Found? _found;
    /// <summary>
    /// Starts far in the past, so the first comparison of now minus this value passes without
    /// overflowing a long.
    /// </summary>
    private long _mdnsConfirmedAt = long.MinValue / 2;
    /// <summary>
    /// Continuations run asynchronously, so a TrySetResult from Kick, including the network-change
    /// callback, does not run the loop's next cycle on the caller's thread.
    /// </summary>
    private TaskCompletionSource<bool> _wake =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private CancellationTokenSource? _cts;
    private NetworkAddressChangedEventHandler? _netHandler;
    private Cache _memCache = new();
    private volatile bool _stopped;

    public LanBridgeFinder(string nodeId, string surface, LanKeyRing ring, ILanIdentity identity,
            ILanDiscovery mdns, IBridgeProbeConnector connector,
            string? cacheFile,
            Func<CancellationToken, Task<IReadOnlyList<string>>>? registry = null,
            Func<IReadOnlyList<LanNetIface>>? interfaces = null,
            Func<long>? clock = null, Options? options = null, ILanRandom? rnd = null)
        : this(nodeId, surface, new[] { new LanAuthV1(ring, identity) }, mdns,
            connector, cacheFile, registry, interfaces, clock, options, rnd) { }

    public LanBridgeFinder(string nodeId, string surface, IReadOnlyList<ILanAuth> auths,
            ILanDiscovery mdns, IBridgeProbeConnector connector,
            string? cacheFile,
            Func<CancellationToken, Task<IReadOnlyList<string>>>? registry = null,
            Func<IReadOnlyList<LanNetIface>>? interfaces = null,
            Func<long>? clock = null, Options? options = null, ILanRandom? rnd = null) {
        if (auths.Count == 0)
            throw new ArgumentException("bridge finder without auth", nameof(auths));
        _nodeId = nodeId; _surface = surface;
        // The order matters because ProbeAsync tries the auths in this sequence.
        _auths = auths.OrderByDescending(a => a.Version).ToList();
        _mdns = mdns; _connector = connector;
        _cacheFile = cacheFile; _registry = registry;
        _interfaces = interfaces ?? LanNetIface.Current;
        _clock = clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        _opt = options ?? new();
        _rnd = rnd ?? SystemLanRandom.Instance;
        // The start time is sent as SinceMs in this node's identity during every probe.
        _since = _clock();
    }

    /// <summary>Stößt sofort einen Lauf an. Läuft der Lauf schon, läuft er danach einmal durch.</summary>
    public void Kick() {
        TaskCompletionSource<bool> wake;
        lock (_lock) wake = _wake;
        // If the current source is already completed, this does nothing. LoopAsync replaces a
        // completed source only after a cycle ends, so any number of kicks during a cycle cause
        // just one extra run.
        wake.TrySetResult(true);
    }

    public void Dispose() => Stop();

    /// <summary>Starts the search loop; a network address change kicks a run at once.</summary>
    public void Start() {
        CancellationToken ct;
        lock (_lock) {
            // Start runs once. Calling it again, or calling it after Stop, does nothing.
            if (_cts != null || _stopped) return;
            _cts = new CancellationTokenSource();
            ct = _cts.Token;
            _netHandler = (_, _) => Kick();
        }
        // Platforms without network-change events throw here. The loop then runs on the CycleMs
        // timer alone.
        try { NetworkChange.NetworkAddressChanged += _netHandler; }
        catch (Exception ex) when (ex is PlatformNotSupportedException or NetworkInformationException) { }
        _ = Task.Run(() => LoopAsync(ct));
    }

    /// <summary>Stops the loop for good; nothing is saved afterwards.</summary>
    public void Stop() {
        CancellationTokenSource? cts;
        NetworkAddressChangedEventHandler? handler;
        lock (_lock) {
            _stopped = true;
            (cts, _cts, handler, _netHandler) = (_cts, null, _netHandler, null);
        }
        if (handler != null) {
            try { NetworkChange.NetworkAddressChanged -= handler; }
            catch (Exception ex) when (ex is PlatformNotSupportedException or NetworkInformationException) { }
        }
        cts?.Cancel();
    }

    private async Task LoopAsync(CancellationToken ct) {
        while (!ct.IsCancellationRequested) {
            // Cancellation ends the loop. Any other failure is logged and the loop waits for the
            // next timer or kick.
            try { await CycleAsync(ct).ConfigureAwait(false); } catch (OperationCanceledException) { break; }
            catch (Exception ex) { _opt.Log?.Invoke("lan bridge search: " + ex.Message); }
            TaskCompletionSource<bool> wake;
            lock (_lock) {
                // A source that is already completed is replaced before waiting. A kick that came
                // in during the cycle has already completed the old source, so WhenAny returns at
                // once and the cycle repeats.
                if (_wake.Task.IsCompleted) _wake = new(TaskCreationOptions.RunContinuationsAsynchronously);
                wake = _wake;
            }
            await Task.WhenAny(wake.Task, LanAsync.Sleep(_opt.CycleMs, ct)).ConfigureAwait(false);
        }
    }

    internal async Task CycleAsync(CancellationToken ct) {
        long now = _clock();
        // Claims are bridge adverts from other nodes whose tag one of the auths owns.
        var claims = _mdns.Adverts
            .Where(a => a.Bridge && a.NodeId != _nodeId && OwnsAdvert(a))
            .ToList();
        Found? found;
        lock (_lock) found = _found;
        if (found == null && claims.Count > 0) {
            // While no bridge is remembered, owned claims are probed at most once per
            // ConfirmMdnsEveryMs. In between, the cycle returns without a full search.
            if (now - _mdnsConfirmedAt < _opt.ConfirmMdnsEveryMs) return;
            _mdnsConfirmedAt = now;
            var a = claims.OrderByDescending(LanRank.Of).First();
            string addr = a.Host + ":" + a.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
            var (res, adv) = await ProbeAsync(addr, ct).ConfigureAwait(false);
            if (res == BridgeProbeResult.Bridge) {
                // Only a probe that produced an advert sets _found. The address is still moved to
                // the front of the confirmed cache.
                if (adv != null) lock (_lock) _found = new Found(adv, addr, _clock());
                Remember(addr, null);
            }
            return;
        }
        if (found != null) {
            if (now - found.ProbedAt < _opt.ReprobeMs) return;
            var (res, adv) = await ProbeAsync(found.Addr, ct).ConfigureAwait(false);
            // A failed re-probe clears _found and goes on to a full search in the same cycle. A
            // successful one refreshes ProbedAt.
            lock (_lock) _found = res == BridgeProbeResult.Bridge && adv != null
                ? new Found(adv, found.Addr, _clock()) : null;
            if (res == BridgeProbeResult.Bridge) return;
        }
        await SearchOnceAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Sucht einmal nach einer Bridge: Cache, Registry, mDNS-Hinweise und bei Bedarf ein Subnetz-Scan.</summary>
    public async Task<BridgeSearchOutcome> SearchOnceAsync(CancellationToken ct = default) {
        var cache = LoadCache();
        long now = _clock();
        // RegistryAt is updated even when the registry returns null. In that case the old address
        // list is kept until the next refresh interval.
        if (_registry != null && now - cache.RegistryAt >= _opt.RegistryRefreshMs) {
            cache.RegistryAt = now;
            var addrs = await _registry(ct).ConfigureAwait(false);
            if (addrs != null) cache.Registry = addrs.ToList();
            SaveCache(cache);
        }
        var iface = PickIface(_interfaces());
        // The most recently confirmed address gets priority. The registry addresses and the other
        // confirmed addresses follow, with duplicates removed by exact string match.
        var prio = cache.Confirmed.Take(1).ToList();
        var rest = cache.Registry.Concat(cache.Confirmed.Skip(1)).Distinct(StringComparer.Ordinal).ToList();
        // Hints include every foreign advert and record whether it claims to be a bridge and
        // whether its tag is owned. BridgeSearch decides how to use them.
        var mdnsAddrs = _mdns.Adverts.Where(a => a.NodeId != _nodeId)
            .Select(a => new BridgeMdnsHint(a.Host + ":" + a.Port.ToString(System.Globalization.CultureInfo.InvariantCulture), a.Bridge, OwnsAdvert(a))).ToList();
        // The last scan time is kept per network key, so the scan cooldown applies to each network
        // separately.
        long? last = iface != null && cache.Scans.TryGetValue(iface.NetworkKey, out var t) ? t : null;
        var adverts = new Dictionary<string, LanAdvert>(StringComparer.Ordinal);
        var result = await BridgeSearch.RunAsync(new BridgeSearchInput(iface, prio, mdnsAddrs, rest, last, now),
            async (addr, c) => {
                var (res, adv) = await ProbeAsync(addr, c).ConfigureAwait(false);
                // The dictionary is locked because probes may run in parallel, up to MaxParallel.
                if (adv != null) lock (adverts) adverts[addr] = adv;
                return res;
            }, ct, _opt.Port, _opt.MaxParallel, _opt.ScanCooldownMs).ConfigureAwait(false);
        LastOutcome = result;
        // _found is set only when a probe of the winning address left an advert.
        if (result.Found is { } fa && adverts.TryGetValue(fa, out var fadv))
            lock (_lock) _found = new Found(fadv, fa, _clock());
        if (result.ScanPerformed && iface != null) cache.Scans[iface.NetworkKey] = _clock();
        foreach (var w in result.CacheWrites) cache.Remember(w, _opt.MaxConfirmed);
        // The file is written only when a scan or a confirmed address changed something. A
        // registry refresh has already saved above.
        if (result.ScanPerformed || result.CacheWrites.Count > 0) SaveCache(cache);
        _opt.Log?.Invoke("lan bridge search: found=" + (result.Found ?? "-")
            + " scan=" + (result.ScanPerformed ? result.ScanRange : result.ScanReason));
        return result;
    }

    /// <summary>Die Anzeige trägt einen Tag, den eine unserer Auths kennt (<see cref="ILanAuth.OwnsTag"/>).</summary>
    private bool OwnsAdvert(LanAdvert a) => _auths.Any(x => x.OwnsTag(a.Tag) || a.Tag2 is { } t && x.OwnsTag(t));

    internal static LanNetIface? PickIface(IReadOnlyList<LanNetIface> all)
        => all.FirstOrDefault(i => BridgeSearch.Ineligible(i) == null) ?? all.FirstOrDefault();

    internal async Task<(BridgeProbeResult Result, LanAdvert? Adv)> ProbeAsync(string addr, CancellationToken ct) {
        var res = (BridgeProbeResult.Foreign, (LanAdvert?)null);
        foreach (var auth in _auths) {
            res = await ProbeWithAsync(auth, addr, ct).ConfigureAwait(false);
            // Auths are tried from the highest version down. Only Foreign and NotGarvora move on
            // to the next auth; any other result is final. If every auth fails, the last auth's
            // result is returned.
            if (res.Item1 is not (BridgeProbeResult.Foreign or BridgeProbeResult.NotGarvora)) return res;
        }
        return res;
    }

    private async Task<(BridgeProbeResult, LanAdvert?)> ProbeWithAsync(ILanAuth auth, string addr, CancellationToken ct) {
        string host = BridgeSearch.HostOf(addr);
        int port = BridgeSearch.PortOf(addr);
        ILanLink link;
        // A BridgeProbeException carries its own result, and any other connect failure counts as
        // Timeout. Cancellation still propagates.
        try { link = await _connector.ConnectAsync(host, port, 400, ct).ConfigureAwait(false); }
        catch (BridgeProbeException bx) { return (bx.Result, null); }
        catch (Exception ex) when (ex is not OperationCanceledException) { return (BridgeProbeResult.Timeout, null); }
        try {
            var (_, result) = await LanAsync.Within(2000,
                () => auth.ClientAsync(link, _rnd),
                link.Close).ConfigureAwait(false);
            // A handshake that yields no result means the peer does not speak this protocol.
            if (result == null) return (BridgeProbeResult.NotGarvora, null);
            if (result is LanHandshakeResult.Failed f) {
                switch (f.Code) {
                    case "unknown_key":
                    case "unknown_kid":
                    case "bad_proof":
                    case "unknown_scope":
                    case "unsupported_version":
                    case "revoked":
                    case "wrong_location":
                    case "wrong_owner":
                    case "wrong_brand":
                    case "wrong_issuer":
                        // These codes come from a peer that speaks the protocol but rejects this
                        // key, scope, owner or issuer. ProbeAsync treats them like NotGarvora and
                        // tries the next auth, but the two results stay different when the last
                        // auth fails.
                        return (BridgeProbeResult.Foreign, null);
                    default:
                        return (BridgeProbeResult.NotGarvora, null);
                }
            }

            var secure = result.SecureLink;
            var mine = new LanIdent(_nodeId, _surface, LanRank.Tier(_surface, true), _since, false, null,
                auth.Identity.Grant(), LanCaps.Default,
                true, auth.Identity.Chain())
                .ToJson();
            var (_, id) = await LanAsync.Within<LanIdent?>(2000, async () => {
                try {
                    await secure.SendAsync(mine).ConfigureAwait(false);
                } catch (IOException) { return null; }
                var theirs = await secure.ReceiveAsync().ConfigureAwait(false);
                return theirs == null ? null : LanIdent.FromJson(theirs) is { } pid
                    ? pid with { Cert = secure.Peer } : null;
            }, secure.Close).ConfigureAwait(false);
            if (id == null) return (BridgeProbeResult.NotGarvora, null);
            var probe = auth.Identity.Admit(id);
            if (probe is LanAdmission.Rejected)
                return (BridgeProbeResult.Foreign, null);
            // A peer that is admitted but not rejected must still call itself a bridge, and it
            // must hold either bridge-level admission or pass IsBridge.
            if (id.Surface != "bridge" || (probe is not LanAdmission.BridgeLevel
                && !auth.Identity.IsBridge(id)))
                return (BridgeProbeResult.NotBridge, null);
            // Der Tag kommt vom Schlüssel, mit dem die Gegenseite den Handshake geführt hat.
            string? tag = auth is LanAuthV1 v1 ? v1.Ring.ById(secure.KeyId)?.Tag ?? v1.Ring.Primary.Tag : auth.Tag;
            return (BridgeProbeResult.Bridge, new LanAdvert(id.NodeId, tag, host, port, id.Tier, id.SinceMs, id.Leader, id.LogId, true, id.HasCap("feed-v1")));
        } finally { link.Close(); }
    }

    private void Remember(string addr, string? scannedNet) {
        var c = LoadCache();
        c.Remember(addr, _opt.MaxConfirmed);
        // No code in this class passes a non-null network here, so this helper only moves the
        // address to the front of the confirmed list.
        if (scannedNet != null) c.Scans[scannedNet] = _clock();
        SaveCache(c);
    }

    private sealed record Found(LanAdvert Advert, string Addr, long ProbedAt);

    internal sealed class Cache {
        public List<string> Confirmed { get; set; } = new();
        public Dictionary<string, long> Scans { get; } = new(StringComparer.Ordinal);
        public long RegistryAt { get; set; } = long.MinValue / 2;
        public List<string> Registry { get; set; } = new();

        public void Remember(string addr, int max) {
            // Keeps most-recent-first order with no duplicates. Example with max 3: remembering b
            // in [a, b, c] gives [b, a, c], and remembering d in [a, b, c] gives [d, a, b].
            Confirmed.Remove(addr);
            Confirmed.Insert(0, addr);
            if (Confirmed.Count > max) Confirmed.RemoveRange(max, Confirmed.Count - max);
        }
    }

    private static IEnumerable<string> Strings(JsonNode? n)
        => (n as JsonArray ?? new JsonArray()).OfType<JsonValue>()
            .Where(v => v.GetValueKind() == System.Text.Json.JsonValueKind.String).Select(v => v.GetValue<string>());

    /// <summary>The cache as <see cref="SaveCache"/> wrote it; a missing or unreadable file is an empty cache.</summary>
    private Cache LoadCache() {
        // Without a file, the shared in-memory instance is returned, so changes to it take effect
        // even before SaveCache runs.
        if (_cacheFile == null) return _memCache;
        var c = new Cache();
        try {
            if (!File.Exists(_cacheFile) || JsonNode.Parse(File.ReadAllText(_cacheFile)) is not JsonObject o) return c;
            c.Confirmed = Strings(o["confirmed"]).ToList();
            if (o["scans"] is JsonObject scans)
                foreach (var (net, at) in scans)
                    if (at is JsonValue v && v.TryGetValue<long>(out var t)) c.Scans[net] = t;
            if (o["registry"] is JsonObject r) {
                // A missing or non-numeric timestamp leaves RegistryAt far in the past, so the
                // next search refreshes the registry.
                if (r["at"] is JsonValue v && v.TryGetValue<long>(out var at)) c.RegistryAt = at;
                c.Registry = Strings(r["addrs"]).ToList();
            }
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { }
        return c;
    }

    private void SaveCache(Cache c) {
        // After Stop, nothing is written, not even to the in-memory cache.
        if (_stopped) return;
        if (_cacheFile == null) { _memCache = c; return; }
        var o = new JsonObject {
            ["confirmed"] = Arr(c.Confirmed),
            ["scans"] = new JsonObject(c.Scans.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)JsonValue.Create(kv.Value)))),
            ["registry"] = new JsonObject { ["at"] = c.RegistryAt, ["addrs"] = Arr(c.Registry) }
        };
        string tmp = _cacheFile + ".tmp";
        try {
            var dir = Path.GetDirectoryName(_cacheFile);
            if (dir is { Length: > 0 }) Directory.CreateDirectory(dir);
            // The JSON is written to a side file and renamed over the cache, so the cache file is
            // never written in place. Write failures are ignored and leave the previous file.
            File.WriteAllText(tmp, JsonText.Write(o));
            File.Move(tmp, _cacheFile, overwrite: true);
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public static void DeleteCache(string? file) {
        if (file == null) return;
        // The side file is removed as well, so no leftover from an interrupted save stays behind.
        try { File.Delete(file); File.Delete(file + ".tmp"); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static JsonArray Arr(IEnumerable<string> list) { var a = new JsonArray(); foreach (var s in list) a.Add(s); return a; }
}
