using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Garvora.Sync;

/// <summary>
/// LAN discovery over RFC 6762 multicast DNS, carrying <c>_garvora-lan._tcp.local</c>. One bound
/// socket serves both roles: a receive loop that answers queries for our own records and caches
/// every record it hears, and a browse loop that asks for the service type again at a fixed interval.
/// </summary>
public sealed class MdnsLanDiscovery : ILanDiscovery
{
    public const string ServiceType = "_garvora-lan._tcp.local";
    public const string ServicesMeta = "_services._dns-sd._udp.local";
    public const int MdnsPort = 5353;
    public static readonly IPAddress MdnsGroup = IPAddress.Parse("224.0.0.251");

    public sealed record Options
    {
        /// <summary>Overridable so tests can use a port of their own.</summary>
        public int Port { get; init; } = MdnsPort;
        public IPAddress Group { get; init; } = MdnsGroup;

        /// <summary>TTL on our own records, RFC 6762's two minutes. A goodbye is the same
        /// records with TTL 0.</summary>
        public uint Ttl { get; init; } = 120;
        /// <summary>Interval between browse queries once the startup queries are done.</summary>
        public long RefreshMs { get; init; } = 10000;
        public Action<string>? Log { get; init; }
    }

    private readonly Options _opt;
    private readonly Socket? _socket;
    /// <summary>Serializes <see cref="SendAsync"/>: its version check and the writes after it
    /// must not interleave with another caller's, or a stale response escapes a newer goodbye.</summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly CancellationTokenSource _cts = new();
    private readonly List<IPAddress> _ifaces = [];

    // Everything below is guarded by _lock; _cts and _socket are themselves thread-safe.
    private readonly object _lock = new();
    private LanAdvert? _ad;
    /// <summary>Ours: the <c>_garvora-lan._tcp.local</c> instance name, chosen once per advert.</summary>
    private string? _instance;
    private string? _hostName;
    private int _adVersion;
    private bool _closed;

    // Cache of what peers announce, each entry with its expiry deadline.
    private readonly Dictionary<string, (string, long)> _ptr = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (string Host, int Port, long At)> _srv = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (IReadOnlyDictionary<string, string> Txt, long At)> _txt = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Dictionary<IPAddress, long>> _addr = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Response suppression (RFC 6762 §7.4), by <c>(name, type)</c>: a multicast answer
    /// already sent for a question within the last second is not sent again.</summary>
    private readonly Dictionary<string, long> _answeredAt = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Query throttle, by <c>(name, type)</c>: a question asked within the last second
    /// is not asked again.</summary>
    private readonly Dictionary<string, long> _askedAt = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Starting at long.MinValue / 2 keeps now - Computed from overflowing and makes it far above
    /// 10000, so the first call always enumerates interfaces. long.MinValue itself would overflow
    /// that subtraction.
    /// </summary>
    private (long Computed, List<(IPAddress Address, IPAddress Mask)> Addresses) _local = (long.MinValue / 2, new());

    /// <summary>The socket error when multicast could not be bound at all. Every other
    /// member is then inert.</summary>
    public string? Error { get; }

    public IReadOnlyList<IPAddress> Interfaces { get { lock (_lock) return [.. _ifaces]; } }

    public MdnsLanDiscovery(Options? options = null)
    {
        _opt = options ?? new();
        try { _socket = Open(); }
        catch (Exception e) when (e is SocketException or PlatformNotSupportedException)
        {
            // The port may be held exclusively by another multicast DNS responder;
            // discovery is then inert rather than an error for the caller.
            Error = e.Message;
            _opt.Log?.Invoke("lan mdns: socket: " + e.Message);
            return;
        }
        var ct = _cts.Token;
        _ = Task.Run(() => ReceiveLoop(ct));
        _ = Task.Run(() => BrowseLoop(ct));
    }

    public void Advertise(LanAdvert? ad)
    {
        // The old record must be gone before the new one is announced: a Ttl-0 goodbye on
        // a name we keep would be cache-flushed again by the new announcement anyway (§10.1).
        List<DnsRecord>? goodbye = null;
        int version;
        lock (_lock)
        {
            if (_closed) return;
            // The instance name is derived from the node id alone. Re-advertising the same node
            // therefore keeps the name and sends no goodbye.
            string? instance = ad is null ? null : InstanceLabel(ad.NodeId) + "." + ServiceType;
            // A goodbye goes out only when the advert is withdrawn or the instance name changes.
            // It is built under _lock from the old records, before _ad is replaced.
            if (_ad is not null && (ad is null || !DnsMessage.SameName(instance, _instance)))
                goodbye = RecordsLocked(0);
            _ad = ad;
            _instance = instance;
            _hostName = ad is null ? null : HostLabel(ad.NodeId) + ".local";
            // Bumping the version makes any pending announcement or answer built for the previous
            // advert drop out in AnnounceAsync or SendAsync.
            version = ++_adVersion;
        }
        // The goodbye carries no version, so a later advert change never suppresses it.
        if (goodbye is not null) _ = SendAsync(Response(goodbye));
        if (ad is not null) _ = AnnounceAsync(version);
    }

    /// <summary>Adverts whose PTR, SRV, TXT and at least one address record are all unexpired.
    /// An instance with an address but no usable TXT is not admitted.</summary>
    public IReadOnlyList<LanAdvert> Adverts
    {
        get
        {
            long now = Environment.TickCount64;
            var local = LocalAddresses();
            lock (_lock)
            {
                var result = new List<LanAdvert>();
                foreach (var (instance, (_, ptrAt)) in _ptr)
                {
                    // Our own instance is skipped, and so is anything whose PTR has expired. Names
                    // compare without regard to case.
                    if (ptrAt <= now || DnsMessage.SameName(instance, _instance)) continue;
                    // Only instances carrying the label prefix that InstanceLabel produces are
                    // admitted.
                    if (!instance.StartsWith("garvora-", StringComparison.OrdinalIgnoreCase)) continue;
                    if (!_srv.TryGetValue(instance, out var srv) || srv.At <= now || srv.Port <= 0) continue;
                    if (!_txt.TryGetValue(instance, out var t) || t.At <= now) continue;
                    var m = t.Txt;
                    // A TXT without v=1 or without a non-empty node and tag is ignored. Missing
                    // optional keys fall back to 0, false or null.
                    if (Get(m, "v") != "1") continue;
                    var node = Get(m, "node"); if (node is not { Length: > 0 }) continue;
                    var tag = Get(m, "tag");   if (tag  is not { Length: > 0 }) continue;
                    var host = PickAddress(srv.Host, now, local);
                    if (host is null) continue;
                    result.Add(new LanAdvert(node, tag, host, srv.Port,
                        int.TryParse(Get(m, "tier"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var tier) ? tier : 0,
                        long.TryParse(Get(m, "since"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var since) ? since : 0,
                        Get(m, "lead") == "1", Get(m, "log"),
                        Get(m, "br") == "1",
                        Get(m, "feed") == "1",
                        Get(m, "tag2") is { Length: > 0 } t2 ? t2 : null));
                }
                // Ordinal ordering by NodeId keeps the result order stable across calls, whatever
                // the dictionary order.
                return result.OrderBy(a => a.NodeId, StringComparer.Ordinal).ToList();
            }
        }
    }

    /// <summary>Sends the Ttl-0 goodbye for ourselves at most once, then stops both loops
    /// and closes the socket.</summary>
    public void Close()
    {
        List<DnsRecord>? goodbye = null;
        lock (_lock)
        {
            if (_closed) return;
            _closed = true;
            if (_ad is not null) goodbye = RecordsLocked(0);
            _ad = null;
        }
        // Bounded, and outside _lock: a stop must not wait long on the network.
        if (goodbye is not null) try { SendAsync(Response(goodbye)).Wait(TimeSpan.FromSeconds(2)); } catch (AggregateException) { }
        // Cancellation comes after the goodbye, because SendAsync waits on _sendLock with
        // _cts.Token and would otherwise be cancelled before sending.
        try { _cts.Cancel(); } catch (ObjectDisposedException) { }
        _socket?.Dispose();
    }

    public void Dispose() => Close();

    private Socket? Open()
    {
        // Bind the wildcard so both multicast and unicast traffic to our port arrive.
        var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        try
        {
            s.ExclusiveAddressUse = false;
            s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            s.Bind(new IPEndPoint(IPAddress.Any, _opt.Port));
            s.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 255);
            s.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastLoopback, true);
            // Join on every local IPv4 address; one that refuses to join does not take
            // the service down.
            foreach (var (a, _) in LocalAddresses())
            {
                // Only IPv4 addresses are joined, and each address that joins is kept for sending.
                if (a.AddressFamily != AddressFamily.InterNetwork) continue;
                try
                {
                    s.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership,
                        new MulticastOption(_opt.Group, a));
                    _ifaces.Add(a);
                }
                catch (SocketException e) { _opt.Log?.Invoke($"lan mdns: join {a}: {e.Message}"); }
            }
            // This fallback join is not recorded in _ifaces.
            if (_ifaces.Count == 0)
                // No address could join: fall back to the default interface.
                s.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership,
                    new MulticastOption(_opt.Group));
            return s;
        }
        catch { s.Dispose(); throw; }
    }

    private async Task ReceiveLoop(CancellationToken ct)
    {
        var buf = new byte[9000];
        EndPoint any = new IPEndPoint(IPAddress.Any, 0);
        while (!ct.IsCancellationRequested)
        {
            Socket? s = _socket;
            if (s is null) return;
            SocketReceiveFromResult r;
            try { r = await s.ReceiveFromAsync(buf, SocketFlags.None, any, ct).ConfigureAwait(false); }
            catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException) { return; }
            catch (SocketException e) { _opt.Log?.Invoke($"lan mdns: receive: {e.SocketErrorCode}"); continue; }
            // Datagrams that do not parse are dropped without logging.
            var msg = DnsMessage.Parse(buf.AsSpan(0, r.ReceivedBytes));
            if (msg is null) continue;
            try
            {
                // Responses only update the cache, and queries only produce answers. Errors from
                // either are logged and the loop goes on.
                if (msg.IsResponse) Absorb(msg);
                else await AnswerAsync(msg, (IPEndPoint)r.RemoteEndPoint).ConfigureAwait(false);
            }
            catch (Exception e) when (e is SocketException or ObjectDisposedException or ArgumentException)
            { _opt.Log?.Invoke("lan mdns: " + e.Message); }
        }
    }

    /// <summary>Browses for the service type after waits of 0, 1 and 2 s, then every
    /// <see cref="Options.RefreshMs"/>.</summary>
    private async Task BrowseLoop(CancellationToken ct)
    {
        // The first query goes out immediately, then after 1 s and 2 s more, before the steady
        // interval starts.
        foreach (long wait in new[] { 0L, 1000, 2000 })
        {
            await LanAsync.Sleep(wait, ct).ConfigureAwait(false);
            if (ct.IsCancellationRequested) return;
            await QueryAsync([new(ServiceType, DnsMessage.TypePtr, false)]).ConfigureAwait(false);
        }
        while (!ct.IsCancellationRequested)
        {
            await LanAsync.Sleep(_opt.RefreshMs, ct).ConfigureAwait(false);
            if (ct.IsCancellationRequested) return;
            await QueryAsync([new(ServiceType, DnsMessage.TypePtr, false)]).ConfigureAwait(false);
        }
    }

    private async Task AnnounceAsync(int version)
    {
        // RFC 6762 §8.3 recommends two announcements: they are how other
        // listeners — ones that joined after boot, or that missed the first —
        // learn of us without asking.
        for (int i = 0; i < 2; i++)
        {
            List<DnsRecord> records;
            lock (_lock)
            {
                // This is re-checked before each of the two sends, so an announcement stops once
                // the advert changes or Close runs.
                if (_closed || _adVersion != version || _ad is null) return;
                records = RecordsLocked(_opt.Ttl);
            }
            await SendAsync(Response(records), version: version).ConfigureAwait(false);
            // The two announcements are one second apart. Cancellation ends the sleep.
            if (i == 0) await LanAsync.Sleep(1000, _cts.Token).ConfigureAwait(false);
        }
    }

    private Task QueryAsync(IReadOnlyList<DnsQuestion> questions) =>
        SendAsync(new() { Questions = questions });

    private static DnsMessage Response(IReadOnlyList<DnsRecord> answers,
        IReadOnlyList<DnsRecord>? additionals = null) =>
        new() { Flags = DnsMessage.FlagQueryResponseAa, Answers = answers,
                Additionals = additionals ?? Array.Empty<DnsRecord>() };

    /// <summary>Sends to <paramref name="to"/> when given, else to the group once per joined
    /// interface. With a <paramref name="version"/>, nothing is sent once the advert has changed.</summary>
    private async Task SendAsync(DnsMessage msg, IPEndPoint? to = null, int? version = null)
    {
        await _sendLock.WaitAsync(_cts.Token).ConfigureAwait(false);
        try
        {
            Socket? s = _socket;
            if (s is null) return;
            byte[] bytes;
            IPAddress[] ifaces;
            lock (_lock)
            {
                // A response only goes out from the advert generation that built it.
                if (version is not null && version != _adVersion) return;
                bytes = msg.Encode();
                // With only the default-interface join, multicast goes out via the default interface.
                ifaces = _ifaces.Count > 0 ? _ifaces.ToArray() : [IPAddress.Any];
            }
            if (to is not null)
            {
                try { await s.SendToAsync(bytes, SocketFlags.None, to).ConfigureAwait(false); }
                catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException) { return; }
                catch (SocketException e) { _opt.Log?.Invoke($"lan mdns: to {to}: {e.SocketErrorCode}"); }
                return;
            }
            var group = new IPEndPoint(_opt.Group, _opt.Port);
            // Multicast goes out once per interface that joined the group. The array is a copy
            // taken under _lock.
            foreach (var via in ifaces)
            {
                try
                {
                    // The outgoing interface is a socket-wide setting. It is changed per send,
                    // which is one more reason sends must not interleave.
                    s.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, via.GetAddressBytes());
                    await s.SendToAsync(bytes, SocketFlags.None, group).ConfigureAwait(false);
                }
                catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException) { return; }
                catch (SocketException e) { _opt.Log?.Invoke($"lan mdns: via {via}: {e.SocketErrorCode}"); }
            }
        }
        finally { _sendLock.Release(); }
    }

    /// <summary>Answers a query from our own records: the service PTR (unless the asker already
    /// holds it with at least half its TTL left, RFC 6762 §7.1), the services meta-query, SRV/TXT
    /// for our instance and addresses for our host name. A query from another port (legacy
    /// unicast) or one asking for a unicast response is answered directly to the sender.</summary>
    private async Task AnswerAsync(DnsMessage query, IPEndPoint from)
    {
        // A query from a source port other than ours is treated as legacy unicast.
        bool unicast = from.Port != _opt.Port;
        bool direct = unicast || query.Questions.Any(q => q.UnicastResponse);
        var answers = new List<DnsRecord>();
        var additionals = new List<DnsRecord>();
        long now = Environment.TickCount64;
        int version;
        lock (_lock)
        {
            if (_closed || _ad is null || _instance is null || _hostName is null) return;
            version = _adVersion;
            List<DnsRecord> mine = RecordsLocked(_opt.Ttl);
            // First cannot fail here, because RecordsLocked always emits one PTR, one SRV and one
            // TXT.
            var svc = mine.First(r => r.Type == DnsMessage.TypePtr);
            var srv = mine.First(r => r.Type == DnsMessage.TypeSrv);
            var txt = mine.First(r => r.Type == DnsMessage.TypeTxt);
            var addrs = mine.Where(r => r.Type is DnsMessage.TypeA or DnsMessage.TypeAaaa).ToList();
            foreach (var q in query.Questions)
            {
                var key = q.Name + "/" + q.Type.ToString(CultureInfo.InvariantCulture);
                // Suppression applies only to multicast answers. Unicast and unicast-response
                // questions are always answered.
                if (!unicast && !q.UnicastResponse
                    && _answeredAt.TryGetValue(key, out var answeredAt) && now - answeredAt < 1000) continue;
                int before = answers.Count;
                if (DnsMessage.SameName(q.Name, ServiceType)
                    && q.Type is DnsMessage.TypePtr or DnsMessage.TypeAny)
                {
                    // This is known-answer suppression. With the default Ttl of 120, an asker
                    // holding our PTR with 60 s or more left gets no PTR.
                    if (!query.Answers.Any(a => a.Type == DnsMessage.TypePtr
                            && DnsMessage.SameName(a.Name, ServiceType)
                            && DnsMessage.SameName(a.Target, _instance)
                            && a.Ttl >= _opt.Ttl / 2))
                    {
                        answers.Add(svc); additionals.Add(srv); additionals.Add(txt);
                        additionals.AddRange(addrs);
                    }
                }
                else if (DnsMessage.SameName(q.Name, ServicesMeta)
                    && q.Type is DnsMessage.TypePtr or DnsMessage.TypeAny)
                {
                    answers.Add(DnsRecord.Ptr(ServicesMeta, ServiceType, _opt.Ttl));
                }
                else if (DnsMessage.SameName(q.Name, _instance))
                {
                    if (q.Type is DnsMessage.TypeSrv or DnsMessage.TypeAny) answers.Add(srv);
                    if (q.Type is DnsMessage.TypeTxt or DnsMessage.TypeAny) answers.Add(txt);
                    // Address records are added as additionals only when an SRV or TXT answer was
                    // actually added.
                    if (answers.Count > before) additionals.AddRange(addrs);
                }
                else if (DnsMessage.SameName(q.Name, _hostName))
                {
                    answers.AddRange(addrs.Where(a => q.Type == DnsMessage.TypeAny || a.Type == q.Type));
                }
                // The suppression time is recorded only for questions that produced answers and
                // only for multicast responses.
                if (answers.Count > before && !unicast) _answeredAt[key] = now;
            }
        }
        if (answers.Count == 0) return;
        // An additional that is already an answer is redundant.
        additionals.RemoveAll(a => answers.Contains(a));
        // Distinct is needed because several questions, such as PTR and ANY for the same name, can
        // add the same records.
        var msg = Response(answers.Distinct().ToList(), additionals.Distinct().ToList());
        // Legacy unicast (RFC 6762 §6.7): echo the query's id and questions, cap TTLs at 10 s
        // and clear the cache-flush bit.
        if (unicast) msg = msg with { Id = query.Id, Questions = query.Questions,
            Answers = msg.Answers.Select(a => a with { Ttl = Math.Min(a.Ttl, 10u), CacheFlush = false }).ToList(),
            Additionals = msg.Additionals.Select(a => a with { Ttl = Math.Min(a.Ttl, 10u), CacheFlush = false }).ToList() };
        // Bound to the advert generation the response was built for.
        await SendAsync(msg, direct ? from : null, version).ConfigureAwait(false);
    }

    /// <summary>The records that describe us right now. <paramref name="ttl"/> 0 builds the
    /// same records with no holding time — a goodbye (RFC 6762 §10.1).</summary>
    private List<DnsRecord> RecordsLocked(uint ttl)
    {
        var ad = _ad!;
        var tags = new List<KeyValuePair<string, string>>
        {
            new("v", "1"), new("tag", ad.Tag), new("node", ad.NodeId),
            new("tier", ad.Tier.ToString(CultureInfo.InvariantCulture)),
            new("since", ad.SinceMs.ToString(CultureInfo.InvariantCulture)),
            new("lead", ad.Leader ? "1" : "0"),
        };
        if (ad.LogId is not null) tags.Add(new("log", ad.LogId));
        if (ad.Tag2 is not null) tags.Add(new("tag2", ad.Tag2));
        if (ad.Bridge) tags.Add(new("br", "1"));
        if (ad.Feed) tags.Add(new("feed", "1"));
        var records = new List<DnsRecord>
        {
            DnsRecord.Ptr(ServiceType, _instance!, ttl),
            DnsRecord.Srv(_instance!, _hostName!, (ushort)ad.Port, ttl),
            DnsRecord.TxtOf(_instance!, tags, ttl),
        };
        foreach (var a in OwnAddresses(ad.Host))
            records.Add(DnsRecord.Addr(_hostName!, a, ttl));
        return records;
    }

    /// <summary>What the address records answer with: the advertised address first when it is a
    /// concrete one, then every local IPv4 address, then every global IPv6 address.</summary>
    private IEnumerable<IPAddress> OwnAddresses(string advertised)
    {
        var seen = new HashSet<IPAddress>();
        // The wildcard addresses are skipped because they name no reachable host. The seen set
        // keeps the advertised address from repeating later in the list.
        if (IPAddress.TryParse(advertised, out var adv) && !adv.Equals(IPAddress.Any)
            && !adv.Equals(IPAddress.IPv6Any) && seen.Add(adv))
            yield return adv;
        foreach (var (a, _) in LocalAddresses())
            if (seen.Add(a)) yield return a;
        foreach (var a in LocalIpv6())
            if (seen.Add(a)) yield return a;
    }

    private void Absorb(DnsMessage msg)
    {
        long now = Environment.TickCount64;
        var ask = new List<DnsQuestion>();
        lock (_lock)
        {
            var records = msg.Answers.Concat(msg.Additionals).ToList();
            // RFC 6762 §10.2: a cache-flush address record replaces what is cached for its name
            // rather than sitting beside it.
            foreach (var n in records.Where(r => r.CacheFlush
                && r.Type is DnsMessage.TypeA or DnsMessage.TypeAaaa && r.Ttl != 0).Select(r => r.Name).Distinct(StringComparer.OrdinalIgnoreCase))
                _addr.Remove(n);
            foreach (var r in records)
            {
                // Ttl is widened to long before the multiply, so a large TTL cannot overflow. For
                // example, TTL 120 at now 5000 gives a deadline of 125000 ms.
                long until = now + r.Ttl * 1000L;
                switch (r.Type)
                {
                    case DnsMessage.TypePtr:
                        // Only PTRs for our own service type are cached, keyed by instance.
                        if (DnsMessage.SameName(r.Name, ServiceType) && r.Target is { } t)
                        {
                            // PTRs are keyed by their target instance, not by the service type, so
                            // each peer gets its own entry and its own deadline.
                            if (r.Ttl == 0) _ptr.Remove(t); else _ptr[t] = (t, until);
                        }
                        break;
                    case DnsMessage.TypeSrv:
                        if (r.Target is { } host && IsOurService(r.Name))
                        {
                            if (r.Ttl == 0) _srv.Remove(r.Name);
                            else _srv[r.Name] = (host, r.Port, until);
                        }
                        break;
                    case DnsMessage.TypeTxt:
                        if (IsOurService(r.Name))
                        {
                            if (r.Ttl == 0) _txt.Remove(r.Name);
                            else _txt[r.Name] = (r.TxtMap(), until);
                        }
                        break;
                    case DnsMessage.TypeA or DnsMessage.TypeAaaa:
                        if (r.Address is { } a)
                        {
                            // Addresses are grouped per host name, and each address keeps its own
                            // deadline. A Ttl-0 record drops just that address.
                            if (!_addr.TryGetValue(r.Name, out var m)) _addr[r.Name] = m = new();
                            if (r.Ttl == 0) m.Remove(a); else m[a] = until;
                        }
                        break;
                }
            }
            // For every live instance that is not ours, ask for whatever is missing or expired:
            // its SRV, its TXT and an address for the SRV's host.
            foreach (var (inst, (_, ptrAt)) in _ptr)
            {
                if (ptrAt <= now || DnsMessage.SameName(inst, _instance)) continue;
                if (!_srv.TryGetValue(inst, out var srv) || srv.At <= now)
                    Ask(ask, inst, DnsMessage.TypeSrv, now);
                if (!_txt.TryGetValue(inst, out var t) || t.At <= now)
                    Ask(ask, inst, DnsMessage.TypeTxt, now);
                // An address is only asked for once an SRV has named the host. An expired SRV
                // still supplies its host name here.
                if (!_srv.TryGetValue(inst, out var sv))
                    continue;
                if (!_addr.TryGetValue(sv.Host, out var a)
                    || !a.Values.Any(deadline => deadline > now))
                    Ask(ask, sv.Host, DnsMessage.TypeA, now);
            }
        }
        if (ask.Count > 0) _ = QueryAsync(ask);
    }

    /// <summary>Adds a question unless the same name and type was asked within the last second.</summary>
    private void Ask(List<DnsQuestion> ask, string name, ushort type, long now)
    {
        var cacheKey = name + "/" + type.ToString(CultureInfo.InvariantCulture);
        // The same name and type is asked at most once per second. For example, asked at 4000, it
        // is skipped until 5000.
        if (_askedAt.TryGetValue(cacheKey, out var askedAt) && now - askedAt < 1000) return;
        _askedAt[cacheKey] = now;
        ask.Add(new(name, type, false));
    }

    private static bool IsOurService(string name) => name.EndsWith("." + ServiceType, StringComparison.OrdinalIgnoreCase);

    private static string? Get(IReadOnlyDictionary<string, string> m, string k) =>
        m.TryGetValue(k, out var v) ? v : null;

    /// <summary>The address to contact a peer on, from its live address records: an IPv4 address
    /// that shares a subnet with this host, else any non-loopback IPv4 address, else a global
    /// IPv6 address, else whatever IPv4 address is left.</summary>
    private string? PickAddress(string host, long now, List<(IPAddress, IPAddress)> local)
    {
        if (!_addr.TryGetValue(host, out var m)) return null;
        var live = m.Where(kv => kv.Value > now).Select(kv => kv.Key).ToList();
        if (live.Count == 0) return null;
        var v4 = live.Where(a => a.AddressFamily == AddressFamily.InterNetwork).ToList();
        // A loopback address is still chosen last, when no other IPv4 or global IPv6 address is
        // live.
        var pick = v4.FirstOrDefault(a => !IPAddress.IsLoopback(a) && local.Any(l => SameSubnet(a, l.Item1, l.Item2)))
            ?? v4.FirstOrDefault(a => !IPAddress.IsLoopback(a))
            ?? live.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetworkV6
                && !a.IsIPv6LinkLocal && !IPAddress.IsLoopback(a))
            ?? v4.FirstOrDefault();
        return pick?.ToString();
    }

    private static bool SameSubnet(IPAddress a, IPAddress b, IPAddress mask)
    {
        byte[] x = a.GetAddressBytes(), y = b.GetAddressBytes(), m = mask.GetAddressBytes();
        // Only IPv4 is compared. Any IPv6 operand gives false, so such an address never counts as
        // same-subnet.
        if (x.Length != 4 || y.Length != 4 || m.Length != 4) return false;
        for (int i = 0; i < 4; i++) if ((x[i] & m[i]) != (y[i] & m[i])) return false;
        return true;
    }

    /// <summary>Our own IPv4 addresses with their masks, from interfaces that are up, not
    /// loopback and multicast-capable; cached ten seconds.</summary>
    private List<(IPAddress Address, IPAddress Mask)> LocalAddresses()
    {
        long now = Environment.TickCount64;
        lock (_lock)
        {
            // Within ten seconds the cached list is returned, and callers share that list
            // instance.
            if (now - _local.Computed < 10000) return _local.Addresses;
        }
        // Enumerated outside _lock.
        var result = new List<(IPAddress, IPAddress)>();
        try
        {
            foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (n.OperationalStatus != OperationalStatus.Up
                    || n.NetworkInterfaceType == NetworkInterfaceType.Loopback || !n.SupportsMulticast)
                    continue;
                foreach (var u in n.GetIPProperties().UnicastAddresses)
                {
                    if (u.Address.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(u.Address))
                        continue;
                    IPAddress mask;
                    try { mask = u.IPv4Mask; }
                    catch (NotImplementedException) { mask = IPAddress.Parse("255.255.255.0"); }
                    result.Add((u.Address, mask));
                }
            }
        }
        catch (NetworkInformationException) { }
        // Two callers may both enumerate at the same time. The last one to finish stores its
        // result.
        lock (_lock) _local = (now, result);
        return result;
    }

    /// <summary>Global IPv6 addresses of interfaces that are up and not loopback.</summary>
    private static List<IPAddress> LocalIpv6()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(u => u.Address)
                .Where(a => a.AddressFamily == AddressFamily.InterNetworkV6 && !a.IsIPv6LinkLocal
                    && !IPAddress.IsLoopback(a) && !a.IsIPv4MappedToIPv6)
                .ToList();
        }
        catch (NetworkInformationException) { return new(); }
    }

    /// <summary>The instance label for a node: prefixed, cut to 40 characters of node id, with
    /// backslashes and dots escaped.</summary>
    internal static string InstanceLabel(string nodeId) =>
        "garvora-" + (nodeId.Length > 40 ? nodeId[..40] : nodeId)
            .Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace(".", "\\.", StringComparison.Ordinal);

    /// <summary>The host label for a node: prefixed, cut to 40 characters of node id, lower-cased,
    /// with every character other than an ASCII letter, digit or hyphen turned into a hyphen.</summary>
    internal static string HostLabel(string nodeId) =>
        new(("garvora-" + (nodeId.Length > 40 ? nodeId[..40] : nodeId))
            .Select(c => char.IsAsciiLetterOrDigit(c) || c == '-' ? char.ToLowerInvariant(c) : '-')
            .ToArray());
}
