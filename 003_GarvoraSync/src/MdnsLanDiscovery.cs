using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Garvora.Sync;

/// <summary>
/// Finds other devices on the same LAN with no server and no account. A multicast-DNS (RFC 6762)
/// responder/querier on port 5353 that both browses the service type and answers it: instance
/// <c>garvora-&lt;nodeId&gt;._garvora-lan._tcp.local</c>, TXT record
/// <c>v=1 tag=&lt;tag&gt; node=&lt;id&gt; tier=&lt;n&gt; since=&lt;ms&gt; lead=0|1</c> plus optional
/// <c>log</c>, <c>tag2</c>, <c>br=1</c> and <c>feed=1</c>.
///
/// Thread safety: <see cref="Advertise"/>/<see cref="Close"/> and all reads are safe from any
/// thread; the socket work runs on its own receive/browse/announce tasks.
/// </summary>
public sealed partial class MdnsLanDiscovery : ILanDiscovery, IDisposable
{
    /// <summary>The fixed DNS-SD service type. Garvora instances all live under this one type.</summary>
    public const string ServiceType = "_garvora-lan._tcp.local";
    /// <summary>Browse the names of all service types (DNS-SD service-type enumeration).</summary>
    public const string ServicesMeta = "_services._dns-sd._udp.local";
    /// <summary>mDNS's registered port.</summary>
    public const int MdnsPort = 5353;
    /// <summary>The mDNS IPv4 multicast group, 224.0.0.251.</summary>
    public static readonly IPAddress MdnsGroup = IPAddress.Parse("224.0.0.251");

    /// <summary>
    /// Standard DNS record type codes and the IN class.
    /// </summary>
    const ushort TypeA = 1, TypePtr = 12, TypeTxt = 16, TypeAaaa = 28, TypeSrv = 33, TypeAny = 255, ClassIn = 1;

    public sealed record Options
    {
        /// <summary>UDP port for multicast DNS, by default the registered mDNS port, 5353.</summary>
        public int     Port                    { get; init; } = MdnsPort;
        /// <summary>The mDNS multicast group, 224.0.0.251.</summary>
        public IPAddress? Group                { get; init; } = MdnsGroup;
        /// <summary>Record TTL in seconds (RFC 6762 says 120 s for mDNS service records).</summary>
        public uint    Ttl                     { get; init; } = 120;
        /// <summary>Browse cadence once the initial query burst is done.</summary>
        public long    RefreshMs               { get; init; } = 10_000;
        /// <summary>First delay before retrying a failed socket open; it doubles after each miss.</summary>
        public long    RetryInitialMs          { get; init; } = 30_000;
        /// <summary>Upper bound of the socket-open retry delay.</summary>
        public long    RetryMaxMs              { get; init; } = 300_000;
        /// <summary>Initial cooldown after a receive-socket error.</summary>
        public long    ReceiveErrorBackoffInitialMs { get; init; } = 100;
        /// <summary>Upper receive-error cooldown; successful datagrams reset the escalating delay to the initial one.</summary>
        public long    ReceiveErrorBackoffMaxMs     { get; init; } = 5_000;
        /// <summary>Successive identical receive failures are not logged more often than this window. Zero disables suppression.</summary>
        public long    ReceiveErrorLogSuppressMs    { get; init; } = 30_000;
        /// <summary>
        /// Invoked from the constructor and from background tasks.
        /// </summary>
        public Action<string>? Log             { get; init; }
        public Action?         OnStateChanged  { get; init; }
    }

    readonly Options _opt;
    readonly object _lock = new();
    readonly SemaphoreSlim _sendLock = new(1, 1);
    readonly CancellationTokenSource _cts = new();
    readonly List<IPAddress> _ifaces = new();

    Socket? _socket;
    string? _error;

    /// <summary>Multicast-enabled, non-loopback interface addresses the socket joined on bind.</summary>
    public IReadOnlyList<IPAddress> Interfaces { get { lock (_lock) { return _ifaces.ToArray(); } } }
    /// <summary>Null while the socket is bound; otherwise the bind error.</summary>
    public string? Error { get { lock (_lock) { return _error; } } }
    /// <summary>The socket came up after a retry. Raised from a background thread: handlers must
    /// marshal.</summary>
    public event Action? StateChanged;

    // local name blackboard (this node) — every mutation goes under _lock
    LanAdvert? _ad;
    string? _instance;                              // our service-instance name, null until Advertise(non-null)
    string? _hostName;                              // our A/AAAA record name
    int _adVersion;                                 // bumps per Advertise; stops stale batches
    bool _closed;

    // remote name blackboard
    readonly Dictionary<string, (string instance, long expiry)> _ptr = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, (string target, int port, long expiry)> _srv = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, (IReadOnlyDictionary<string, string> txt, long expiry)> _txt = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, Dictionary<IPAddress, long>> _addr = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by "name/type": when a multicast answer for it last went out.
    /// </summary>
    readonly Dictionary<string, long> _answeredAt = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by "name/type": when Absorb last asked it.
    /// </summary>
    readonly Dictionary<string, long> _askedAt = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Cached interface snapshot: when it was taken, the IPv4 addresses with their masks,
    /// and the routable IPv6 addresses.</summary>
    (long at, List<(IPAddress addr, IPAddress mask)> addrs, List<IPAddress> v6) _local = (long.MinValue / 4, new(), new());
    /// <summary>The network-change generation the snapshot was taken at; a change invalidates the
    /// cache immediately.</summary>
    int _localGen = -1;
    /// <summary>Fallback TTL on the interface snapshot, for changes the OS does not signal.</summary>
    internal const long LocalAddressesTtlMs = 60_000;

    /// <summary>
    /// Bumped by the static NetworkAddressChanged handler. It starts at 0 while each instance's
    /// _localGen starts at -1, so the first Snapshot on an instance always enumerates.
    /// </summary>
    static int _netGen;
    /// <summary>Name/description fragments of virtual, tunnel and other non-LAN adapters.</summary>
    static readonly string[] VirtualMarkers =
    {
        "vethernet", "hyper-v", "wsl", "default switch", "docker", "veth", "virbr", "vmnet", "vmware",
        "virtualbox", "vbox", "tailscale", "wireguard", "zerotier", "tap-windows", "bluetooth", "npcap",
        "teredo", "isatap",
    };

    static MdnsLanDiscovery()
    {
        try
        {
            // One process-wide subscription shared by all instances. Where the platform cannot
            // raise the event, the generation never moves and only the snapshot TTL drives
            // refreshes.
            NetworkChange.NetworkAddressChanged += (_, _) => Interlocked.Increment(ref _netGen);
        }
        catch (Exception e) when (e is NetworkInformationException or PlatformNotSupportedException or NotImplementedException)
        {
        }
    }

    public MdnsLanDiscovery(Options? options = null)
    {
        _opt = options ?? new Options();

        // A bind miss (e.g. the port still held by a previous instance) retries on this instance in
        // the background; the object stays usable meanwhile. An unsupported platform is terminal.
        long retryDelay = Math.Max(10, _opt.RetryInitialMs);
        // Runs synchronously, so when the port is free the socket is bound before the constructor
        // returns.
        var (opened, wantRetry) = TryOpenOnce(initial: true, nextRetryMs: retryDelay);
        if (opened)
            StartSocketLoops();
        else if (wantRetry)
        {
            var ct = _cts.Token;
            // CancellationToken.None makes the loop start even if Close already cancelled; the
            // loop then exits at its own cancellation checks.
            _ = Task.Run(() => RetryOpenLoopAsync(ct), CancellationToken.None);
        }
    }

    public void Advertise(LanAdvert? ad)
    {
        List<DnsRecord>? bye = null;
        int ver;
        lock (_lock)
        {
            if (_closed) return;
            var newInstance = ad is null ? null : InstanceLabel(ad.NodeId) + "." + ServiceType;
            // Withdrawn or renamed: say goodbye (TTL 0) for the old instance first.
            if (_ad is not null && (ad is null || !DnsMessage.SameName(newInstance, _instance)))
            {
                // Built before _ad and the names are replaced, so the goodbye carries the old
                // instance and host names with TTL 0.
                bye = RecordsLocked(0);
            }
            _ad = ad;
            _instance = ad is null ? null : InstanceLabel(ad.NodeId) + "." + ServiceType;
            _hostName = ad is null ? null : HostLabel(ad.NodeId) + ".local";
            // Any AnnounceAsync still looping for an older version stops at its next check.
            ver = ++_adVersion;
        }
        if (bye is not null) _ = SendAsync(Response(bye), null);      // withdraw the old name
        if (ad is not null) _ = AnnounceAsync(ver);
    }

    /// <summary>Peer adverts, fresh. Stale-peer policy is the caller's.</summary>
    public IReadOnlyList<LanAdvert> Adverts
    {
        get
        {
            // The interface snapshot is taken before _lock, so any enumeration it triggers does
            // not run under the lock.
            var now = Environment.TickCount64;
            var local = LocalAddresses();
            lock (_lock)
            {
                var outAd = new List<LanAdvert>();
                foreach (var (instance, (_, ptrExpiry)) in _ptr)
                {
                    // Expired entries stay cached and are only skipped. Entries leave the caches
                    // only on goodbyes or, for addresses, a cache flush.
                    if (ptrExpiry <= now) continue;
                    if (DnsMessage.SameName(instance, _instance)) continue;       // us
                    if (!instance.StartsWith("garvora-", StringComparison.OrdinalIgnoreCase)) continue; // v1 is the fixed DNS-SD URI, not customizable
                    // A peer needs a live SRV with a usable port, a live TXT and a live address.
                    // Missing any one, it stays hidden until Absorb's follow-up questions fill the
                    // gap.
                    if (!_srv.TryGetValue(instance, out var srv) || srv.expiry <= now || srv.port <= 0) continue;
                    if (!_txt.TryGetValue(instance, out var t) || t.expiry <= now) continue;
                    var m = t.txt;
                    // Only version 1 adverts with a non-empty node and tag are listed. Unparseable
                    // tier and since fall back to 0.
                    if (Get(m, "v") != "1") continue;
                    var nodeId = Get(m, "node");    if (nodeId is null or "") continue;
                    var tag = Get(m, "tag");        if (tag is null or "") continue;
                    var address = PickAddress(srv.target, now, local);
                    if (address is null) continue;
                    outAd.Add(new LanAdvert(
                        NodeId: nodeId, Tag: tag,
                        Host: address, Port: srv.port,
                        Tier: int.TryParse(Get(m, "tier"), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var tier) ? tier : 0,
                        SinceMs: long.TryParse(Get(m, "since"), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var since) ? since : 0,
                        Leader: Get(m, "lead") == "1",
                        LogId: Get(m, "log"),
                        Bridge: Get(m, "br") == "1",
                        Feed: Get(m, "feed") == "1",
                        Tag2: Get(m, "tag2") is { Length: > 0 } t2 ? t2 : null));
                }
                // Ordinal sort by node id gives callers a stable order regardless of dictionary
                // layout.
                return outAd.OrderBy(a => a.NodeId, StringComparer.Ordinal).ToList();
            }
        }
    }

    public void Close()
    {
        List<DnsRecord>? bye = null;
        Socket? sock;
        lock (_lock)
        {
            if (_closed) return;
            _closed = true;
            // Announce a withdraw only while a socket exists to send it on.
            if (_ad is not null && _socket is not null) bye = RecordsLocked(0);
            _ad = null;
            sock = _socket;
        }
        // Best-effort withdraw (TTL 0) before tearing the socket down — bounded so Close never stalls.
        if (bye is not null)
            try { SendAsync(Response(bye)).Wait(TimeSpan.FromSeconds(2)); } catch (AggregateException) { }
        // Cancels the receive, browse and retry loops and any announce wait before the socket is
        // disposed.
        try { _cts.Cancel(); } catch (ObjectDisposedException) { }
        lock (_lock)
        {
            sock ??= _socket;                   // closed mid-retry-bind → dispose the late socket ourselves
            _socket = null;
        }
        sock?.Dispose();
    }

    public void Dispose() => Close();

    // ---- socket -------------------------------------------------------------------

    /// <summary>One bind attempt. Returns (opened=true) when the socket is now bound for this
    /// instance; (opened=false, retry=true) for a logged socket error the retry loop should keep
    /// trying; (opened=false, retry=false) when Close raced the bind or the platform does not
    /// support it — no retry is useful then.</summary>
    (bool opened, bool wantRetry) TryOpenOnce(bool initial, long? nextRetryMs)
    {
        try
        {
            var (s, ifaces) = Open();
            bool orphaned;
            lock (_lock)
            {
                // Checked under the same lock Close sets _closed with, so a socket is never stored
                // once Close has run.
                orphaned = _closed;
                if (!orphaned)
                {
                    _socket = s;
                    _ifaces.Clear();
                    _ifaces.AddRange(ifaces);
                    _error = null;
                }
            }
            if (orphaned) { s.Dispose(); return (false, false); }   // Close raced the bind
            if (!initial) _opt.Log?.Invoke($"lan mdns: socket opened after retry (port {_opt.Port}, ifaces={ifaces.Count})");
            return (true, false);
        }
        catch (SocketException se)
        {
            var msg = $"{se.SocketErrorCode}: {se.Message}";
            lock (_lock) { _error = msg; }
            // nextRetryMs only feeds the log line. The constructor passes the first delay, and the
            // retry loop passes the doubled one.
            _opt.Log?.Invoke($"lan mdns: socket (port {_opt.Port}): {msg}" + (nextRetryMs is { } next ? $"; retry in {next}ms" : ""));
            return (false, true);
        }
        catch (PlatformNotSupportedException pe)
        {
            lock (_lock) { _error = pe.Message; }
            _opt.Log?.Invoke($"lan mdns: socket unsupported (port {_opt.Port}): {pe.Message}");
            // Unsupported platform: the error stays set and no retry starts.
            return (false, false);
        }
    }

    /// <summary>Starts the receive + browse loops for the bound socket; runs on both the
    /// constructor's bind and a successful retry bind.</summary>
    void StartSocketLoops()
    {
        Socket sock;
        lock (_lock)
        {
            if (_closed || _socket is null) return;     // closed at exactly the wrong moment
            sock = _socket;
        }
        var ct = _cts.Token;
        _ = Task.Run(() => ReceiveLoop(sock, ct), CancellationToken.None);
        _ = Task.Run(() => BrowseLoop(ct), CancellationToken.None);
    }

    /// <summary>After the failed first open, retries on this instance until a bind lands, with
    /// the delay doubling up to the configured maximum. A terminal failure stops it; Close()
    /// cancels the wait.</summary>
    async Task RetryOpenLoopAsync(CancellationToken ct)
    {
        // The 10 ms floor covers zero or negative options, and max is never below the first delay.
        // With defaults the waits are 30 s, 60 s, 120 s, 240 s, then 300 s each.
        long delay = Math.Max(10, _opt.RetryInitialMs);
        long max = Math.Max(delay, _opt.RetryMaxMs);
        while (!ct.IsCancellationRequested)
        {
            // Wait the current delay; the next one is doubled, capped at the maximum.
            await LanAsync.Sleep(delay, ct).ConfigureAwait(false);   // cancelled on Close
            if (ct.IsCancellationRequested) return;
            // Stops if the instance is closed or a socket is already bound.
            lock (_lock) { if (_closed || _socket is not null) return; }
            long next = Math.Min(max, delay * 2);
            var (opened, wantRetry) = TryOpenOnce(initial: false, nextRetryMs: next);
            if (opened)
            {
                StartSocketLoops();
                // Peers have not heard us yet: announce the current advert now.
                int? ver = null;
                // Announces under the current version, so an Advertise arriving meanwhile still
                // supersedes this batch.
                lock (_lock) { if (!_closed && _ad is not null) ver = _adVersion; }
                if (ver is { } v2) _ = AnnounceAsync(v2);
                // Raised only after the loops are started and the announce is queued.
                NotifyStateChanged();
                return;
            }
            if (!wantRetry) return;                                  // terminal config error
            delay = next;
        }
    }

    void NotifyStateChanged()
    {
        // The options callback runs before the StateChanged subscribers.
        try { _opt.OnStateChanged?.Invoke(); } catch (Exception) { }
        try { StateChanged?.Invoke(); } catch (Exception) { }
    }

    (Socket sock, List<IPAddress> ifaces) Open()
    {
        // IPv4: bind the shared mDNS port and join the group on each multicast-capable local
        // interface; with none joined, join on the default interface.
        var sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        var ifaces = new List<IPAddress>();
        try
        {
            // Address sharing lets this socket bind the mDNS port alongside other responders or
            // instances on the same host.
            sock.ExclusiveAddressUse = false;
            sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            sock.Bind(new IPEndPoint(IPAddress.Any, _opt.Port));
            // mDNS packets are sent with IP TTL 255.
            sock.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 255);
            // Loopback lets other instances on this host receive our multicasts.
            sock.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastLoopback, true);

            foreach (var (addr, _) in LocalAddresses())
            {
                if (addr.AddressFamily != AddressFamily.InterNetwork) continue;
                try
                {
                    // A failed join on one interface is logged and skipped; the remaining
                    // interfaces still join.
                    sock.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(_opt.Group!, addr));
                    ifaces.Add(addr);
                }
                catch (SocketException e)
                {
                    _opt.Log?.Invoke($"lan mdns: join {addr}: {e.Message}");
                }
            }
            // With no per-interface join, membership falls back to the OS-chosen default
            // interface, and Interfaces stays empty.
            if (ifaces.Count == 0) sock.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership,
                new MulticastOption(_opt.Group!));
            return (sock, ifaces);
        }
        catch
        {
            // Any failure after creation disposes the socket before rethrowing, so a failed
            // attempt never keeps the port.
            sock.Dispose();
            throw;
        }
    }

    async Task ReceiveLoop(Socket s, CancellationToken ct)
    {
        // Responses feed the blackboard; queries get answered.
        await RunReceiveLoopAsync(
            (buf, any, token) => s.ReceiveFromAsync(buf, SocketFlags.None, any, token),
            async (msg, remote) =>
            {
                if (msg.IsResponse) { Absorb(msg); return; }
                await AnswerAsync(msg, remote).ConfigureAwait(false);
            },
            _opt, ct);
    }

    /// <summary>Receive loop. Socket errors are logged (throttled) and backed off, then receiving
    /// resumes; only socket disposal or cancellation ends the loop. Unparseable datagrams are
    /// ignored; handler failures are logged and receiving continues. The optional clock/delay
    /// hooks are for deterministic tests and default to production.</summary>
    internal static async Task RunReceiveLoopAsync(
        Func<Memory<byte>, EndPoint, CancellationToken, ValueTask<SocketReceiveFromResult>> receiveAsync,
        Func<DnsMessage, IPEndPoint, Task> handleMessage,
        Options opt, CancellationToken ct,
        Func<long>? clockMs = null, Func<long, CancellationToken, Task>? delayAsync = null)
    {
        // One buffer serves every datagram. Only the received byte count is parsed, and each
        // message is handled before the next receive overwrites the buffer.
        var buf = new byte[9000];
        var any = new IPEndPoint(IPAddress.Any, 0);
        var now = clockMs ?? (() => Environment.TickCount64);
        var delay = delayAsync ?? ((ms, token) => LanAsync.Sleep(ms, token));
        var throttle = new ReceiveErrorThrottle(opt.ReceiveErrorBackoffInitialMs, opt.ReceiveErrorBackoffMaxMs, opt.ReceiveErrorLogSuppressMs);
        while (!ct.IsCancellationRequested)
        {
            SocketReceiveFromResult got = default;
            SocketException? error = null;
            // Cancellation or disposal ends the loop. A socket error goes through the throttle
            // instead, and receiving resumes.
            try { got = await receiveAsync(buf, any, ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException) { break; }
            catch (SocketException se) { error = se; }
            if (error is not null)
            {
                var (line, backoff) = throttle.OnError(error.SocketErrorCode, now());
                if (line is not null) opt.Log?.Invoke(line);
                if (backoff > 0)
                {
                    try { await delay(backoff, ct).ConfigureAwait(false); }
                    catch (OperationCanceledException) { break; }
                }
                continue;
            }
            // Any successful receive resets the backoff, even one that turns out not to be DNS.
            if (throttle.OnSuccess() is var recovery && recovery is not null) opt.Log?.Invoke(recovery);
            var msg = DnsMessage.Parse(buf.AsSpan(0, got.ReceivedBytes));
            if (msg is null) continue;                      // not DNS / hostile / overflow — ignore
            // The cast holds because the socket is IPv4 and receives into an IPEndPoint.
            try { await handleMessage(msg, (IPEndPoint)got.RemoteEndPoint).ConfigureAwait(false); }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException or ArgumentException) { opt.Log?.Invoke("lan mdns: " + ex.Message); }
            got = default;
        }
    }

    /// <summary>Three quick queries (t=0, 1 s, 3 s), then one every <see cref="Options.RefreshMs"/>.</summary>
    async Task BrowseLoop(CancellationToken ct)
    {
        // These delays fall between queries, so the queries go out at 0, 1 s and 3 s.
        foreach (var delay in new long[] { 0, 1_000, 2_000 })
        {
            await LanAsync.Sleep(delay, ct).ConfigureAwait(false);
            if (ct.IsCancellationRequested) return;
            await QueryAsync(new[] { new DnsQuestion(ServiceType, TypePtr, false, ClassIn) }).ConfigureAwait(false);
        }
        while (!ct.IsCancellationRequested)
        {
            await LanAsync.Sleep(_opt.RefreshMs, ct).ConfigureAwait(false);
            if (ct.IsCancellationRequested) return;
            await QueryAsync(new[] { new DnsQuestion(ServiceType, TypePtr, false, ClassIn) }).ConfigureAwait(false);
        }
    }

    /// <summary>Two announcements 1 s apart, each bounded by version: a re-advertise supersedes
    /// in flight batches (don't keep broadcasting a demotion after a promotion lands).</summary>
    async Task AnnounceAsync(int version)
    {
        for (int i = 0; i < 2; i++)
        {
            List<DnsRecord> rs;
            lock (_lock)
            {
                // Checked before each send: a newer Advertise, a withdrawal or Close stops the
                // batch.
                if (_closed || _adVersion != version || _ad is null) return;
                rs = RecordsLocked(_opt.Ttl);
            }
            await SendAsync(Response(rs), null, version).ConfigureAwait(false);
            // Only the first announcement is followed by a wait, and Close cancels that wait.
            if (i == 0) await LanAsync.Sleep(1_000, _cts.Token).ConfigureAwait(false);
        }
    }

    async Task SendAsync(DnsMessage msg, IPEndPoint? to = null, int? version = null)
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

    Task QueryAsync(IReadOnlyList<DnsQuestion> questions) =>
        SendAsync(new DnsMessage { Questions = questions });

    // 0x8400: response + authoritative answer.
    static DnsMessage Response(IReadOnlyList<DnsRecord> answers, IReadOnlyList<DnsRecord>? additionals = null) =>
        new() { Flags = 0x8400, Answers = answers, Additionals = additionals ?? Array.Empty<DnsRecord>() };

    /// <summary>Answers a query about our service, instance or host. A query from a port other
    /// than the mDNS port is a legacy unicast query: answered directly, echoing its id and
    /// questions, with short non-flushing TTLs. Multicast answers to the same question are rate
    /// limited to one per second, and a PTR the asker already knows (with enough TTL left) is
    /// not repeated.</summary>
    async Task AnswerAsync(DnsMessage query, IPEndPoint from)
    {
        // A source port other than the mDNS port marks a legacy one-shot resolver.
        bool legacy = from.Port != _opt.Port;
        // Any question carrying the unicast-response bit sends the whole reply to the sender only.
        bool unicast = legacy || query.Questions.Any(q => q.UnicastResponse);
        var answers = new List<DnsRecord>();
        var additionals = new List<DnsRecord>();
        long now = Environment.TickCount64;
        int version;
        lock (_lock)
        {
            if (_closed || _ad is null || _instance is null || _hostName is null) return;
            // A query naming nothing of ours gets no reply, and nothing is marked as answered.
            if (!query.Questions.Any(q => AboutUs(q.Name))) return;
            version = _adVersion;
            var all = RecordsLocked(_opt.Ttl);
            // RecordsLocked always emits exactly one PTR, one SRV and one TXT, so First finds
            // each; there may be no address records.
            var ptr = all.First(r => r.Type == TypePtr);
            var srv = all.First(r => r.Type == TypeSrv);
            var txt = all.First(r => r.Type == TypeTxt);
            var addrs = all.Where(r => r.Type is TypeA or TypeAaaa).ToList();
            foreach (var q in query.Questions)
            {
                // The key is the name plus the numeric type, e.g. "_garvora-lan._tcp.local/12" for
                // a PTR question. The dictionary compares it case-insensitively.
                var key = q.Name + "/" + q.Type.ToString(CultureInfo.InvariantCulture);
                // Multicast answers to the same name and type go out at most once per second.
                // Legacy and unicast-response questions bypass this check.
                if (!legacy && !q.UnicastResponse && _answeredAt.TryGetValue(key, out var last) && now - last < 1000) continue;
                int before = answers.Count;
                // The `is TypePtr or TypeAny` pattern applies to q.Type only, so the name check
                // holds for both types.
                if (DnsMessage.SameName(q.Name, ServiceType) && q.Type is TypePtr or TypeAny)
                {
                    // Known-answer suppression: the asker already lists our PTR with at least half
                    // our TTL left. With Ttl 120 the threshold is 60 (integer division), so a
                    // known answer at 60 s suppresses the reply and one at 59 s does not.
                    bool known = query.Answers.Any(a => a.Type == TypePtr && DnsMessage.SameName(a.Name, ServiceType)
                        && DnsMessage.SameName(a.Target, _instance) && !(a.Ttl < _opt.Ttl / 2));
                    if (!known)
                    {
                        answers.Add(ptr);
                        additionals.Add(srv);
                        additionals.Add(txt);
                        additionals.AddRange(addrs);
                    }
                }
                else if (DnsMessage.SameName(q.Name, ServicesMeta) && q.Type is TypePtr or TypeAny)
                {
                    answers.Add(DnsRecord.Ptr(ServicesMeta, ServiceType, _opt.Ttl));
                }
                else if (DnsMessage.SameName(q.Name, _instance))
                {
                    if (q.Type is TypeSrv or TypeAny) answers.Add(srv);
                    if (q.Type is TypeTxt or TypeAny) answers.Add(txt);
                    // Address records ride along only when SRV or TXT was actually answered for
                    // the instance.
                    if (answers.Count > before) additionals.AddRange(addrs);
                }
                else if (DnsMessage.SameName(q.Name, _hostName))
                {
                    // ANY returns both A and AAAA; an A or AAAA question returns only its own
                    // family.
                    answers.AddRange(addrs.Where(a => q.Type == TypeAny || a.Type == q.Type));
                }
                // Legacy replies are never recorded, so they do not delay the next multicast
                // answer.
                if (answers.Count > before && !legacy) _answeredAt[key] = now;
            }
        }
        if (answers.Count == 0) return;
        // An address record already among the answers is not repeated as an additional. Both lists
        // are then de-duplicated by record equality.
        additionals.RemoveAll(answers.Contains);
        var response = Response(answers.Distinct().ToList(), additionals.Distinct().ToList());
        if (legacy)
        {
            // Legacy resolvers get their id and questions echoed, with TTLs capped at 10 s and no
            // cache-flush bit.
            response = response with
            {
                Id = query.Id,
                Questions = query.Questions,
                Answers = response.Answers.Select(a => a with { Ttl = Math.Min(a.Ttl, 10u), CacheFlush = false }).ToList(),
                Additionals = response.Additionals.Select(a => a with { Ttl = Math.Min(a.Ttl, 10u), CacheFlush = false }).ToList(),
            };
        }
        // A null destination means multicast to the group. The version captured under the lock
        // goes with the reply.
        await SendAsync(response, unicast ? from : null, version).ConfigureAwait(false);
    }

    bool AboutUs(string name) =>
        DnsMessage.SameName(name, ServiceType) || DnsMessage.SameName(name, ServicesMeta)
        || DnsMessage.SameName(name, _instance) || DnsMessage.SameName(name, _hostName);

    /// <summary>Our PTR, SRV, TXT and address records. Caller holds <c>_lock</c> and an advert exists.</summary>
    List<DnsRecord> RecordsLocked(uint ttl)
    {
        var ad = _ad!;
        var txt = new List<KeyValuePair<string, string>>
        {
            new("v", "1"),
            new("tag", ad.Tag),
            new("node", ad.NodeId),
            new("tier", ad.Tier.ToString(CultureInfo.InvariantCulture)),
            new("since", ad.SinceMs.ToString(CultureInfo.InvariantCulture)),
            new("lead", ad.Leader ? "1" : "0"),
        };
        if (ad.LogId is not null) txt.Add(new("log", ad.LogId));
        if (ad.Tag2 is not null) txt.Add(new("tag2", ad.Tag2));
        if (ad.Bridge) txt.Add(new("br", "1"));
        if (ad.Feed) txt.Add(new("feed", "1"));
        // The PTR is shared by every instance of the type and carries no cache-flush bit. SRV, TXT
        // and addresses, unique to this host, do carry it.
        var records = new List<DnsRecord>
        {
            DnsRecord.Ptr(ServiceType, _instance!, ttl),
            DnsRecord.Srv(_instance!, _hostName!, (ushort)ad.Port, ttl, true),
            DnsRecord.TxtOf(_instance!, txt, ttl, true),
        };
        foreach (var address in OwnAddresses(ad.Host))
            records.Add(DnsRecord.Addr(_hostName!, address, ttl, true));
        return records;
    }

    /// <summary>The advertised host address first (unless unspecified or link-local IPv4), then
    /// the local IPv4 and IPv6 addresses, without duplicates.</summary>
    IEnumerable<IPAddress> OwnAddresses(string advertised)
    {
        var seen = new HashSet<IPAddress>();
        // A host that is not an IP literal, or is unspecified or self-assigned, is left to the
        // local address list.
        if (IPAddress.TryParse(advertised, out var parsed) && !parsed.Equals(IPAddress.Any) && !parsed.Equals(IPAddress.IPv6Any)
            && !IsApipaIpv4(parsed) && seen.Add(parsed))
            yield return parsed;
        foreach (var (addr, _) in LocalAddresses())
            if (seen.Add(addr)) yield return addr;
        foreach (var addr in LocalIpv6())
            if (seen.Add(addr)) yield return addr;
    }

    /// <summary>Merges a response into the remote blackboard, then asks for whatever a known
    /// instance still lacks (SRV, TXT, host address).</summary>
    void Absorb(DnsMessage msg)
    {
        long now = Environment.TickCount64;
        var ask = new List<DnsQuestion>();
        lock (_lock)
        {
            // Answers and additionals are merged alike. The cache-flush purge runs before any
            // record is stored, so every address in this packet survives it and only older
            // addresses for those names are dropped. Goodbyes (TTL 0) never purge; they remove
            // just their own address.
            var records = msg.Answers.Concat(msg.Additionals).ToList();
            // cache-flush address records replace the host's whole address set
            foreach (var name in records.Where(r => r.CacheFlush && (r.Type is TypeA or TypeAaaa) && r.Ttl != 0)
                         .Select(r => r.Name).Distinct(StringComparer.OrdinalIgnoreCase))
                _addr.Remove(name);
            foreach (var r in records)
            {
                // The TTL is seconds as uint, and widening to long keeps the product in range.
                // E.g. TTL 120 received at tick 5000 expires at 125000.
                long expiry = now + r.Ttl * 1000L;
                switch (r.Type)
                {
                    case TypePtr:
                        // Only PTRs under our service type are cached. The target is the instance
                        // name, which also keys _srv and _txt.
                        if (DnsMessage.SameName(r.Name, ServiceType) && r.Target is { } instance)
                        {
                            // TTL 0 is a goodbye: the entry goes at once instead of expiring.
                            if (r.Ttl == 0) _ptr.Remove(instance);
                            else _ptr[instance] = (instance, expiry);
                        }
                        break;
                    case TypeSrv:
                        // Records of other services are ignored, so these caches hold only Garvora
                        // instances.
                        if (r.Target is { } target && IsOurService(r.Name))
                        {
                            if (r.Ttl == 0) _srv.Remove(r.Name);
                            else _srv[r.Name] = (target, r.Port, expiry);
                        }
                        break;
                    case TypeTxt:
                        if (IsOurService(r.Name))
                        {
                            if (r.Ttl == 0) _txt.Remove(r.Name);
                            else _txt[r.Name] = (r.TxtMap(), expiry);
                        }
                        break;
                    case TypeA:
                    case TypeAaaa:
                        if (r.Address is { } address)
                        {
                            // A goodbye still creates the host's set, leaving it empty when the
                            // name was unknown.
                            if (!_addr.TryGetValue(r.Name, out var set)) _addr[r.Name] = set = new Dictionary<IPAddress, long>();
                            if (r.Ttl == 0) set.Remove(address);
                            else set[address] = expiry;
                        }
                        break;
                }
            }
            // Follow-up pass over live instances other than our own: ask for whatever is missing
            // or expired, throttled per name and type by Ask.
            foreach (var (instance, (_, ptrExpiry)) in _ptr)
            {
                if (ptrExpiry <= now || DnsMessage.SameName(instance, _instance)) continue;
                if (!_srv.TryGetValue(instance, out var srv) || srv.expiry <= now) Ask(ask, instance, TypeSrv, now);
                if (!_txt.TryGetValue(instance, out var txt) || txt.expiry <= now) Ask(ask, instance, TypeTxt, now);
                // The cached SRV target is used even when that SRV has expired, so the address
                // lookup does not wait for the SRV refresh.
                if (_srv.TryGetValue(instance, out srv))
                {
                    // One unexpired address for the target is enough; when none is left, only an A
                    // question is asked.
                    if (_addr.TryGetValue(srv.target, out var addrs) && addrs.Values.Any(e => e > now)) continue;
                    Ask(ask, srv.target, TypeA, now);
                }
            }
        }
        // Sent after _lock is released.
        if (ask.Count > 0) _ = QueryAsync(ask);
    }

    /// <summary>Adds a question unless the same one was asked less than a second ago.</summary>
    void Ask(List<DnsQuestion> ask, string name, ushort type, long now)
    {
        var key = name + "/" + type.ToString(CultureInfo.InvariantCulture);
        // A question repeats at most once per second per name and type, since every response
        // packet runs the follow-up pass.
        if (_askedAt.TryGetValue(key, out var last) && now - last < 1000) return;
        _askedAt[key] = now;
        ask.Add(new DnsQuestion(name, type, false, ClassIn));
    }

    static bool IsOurService(string name) =>
        name.EndsWith("._garvora-lan._tcp.local", StringComparison.OrdinalIgnoreCase);

    static string? Get(IReadOnlyDictionary<string, string> m, string k) =>
        m.TryGetValue(k, out var v) ? v : null;

    /// <summary>Best live address of a host: an IPv4 on one of our subnets, any non-loopback IPv4,
    /// a routable IPv6, then any IPv4.</summary>
    string? PickAddress(string host, long now, List<(IPAddress addr, IPAddress mask)> local)
    {
        if (!_addr.TryGetValue(host, out var set)) return null;
        var live = set.Where(kv => kv.Value > now).Select(kv => kv.Key).ToList();
        if (live.Count == 0) return null;
        var v4 = live.Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IsApipaIpv4(a)).ToList();
        // Order: an IPv4 on our subnet, any other non-loopback IPv4, a routable IPv6, then a
        // loopback IPv4. Self-assigned IPv4 and link-local IPv6 are never picked.
        var pick = v4.FirstOrDefault(a => !IPAddress.IsLoopback(a) && local.Any(l => SameSubnet(a, l.addr, l.mask)))
            ?? v4.FirstOrDefault(a => !IPAddress.IsLoopback(a))
            ?? live.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetworkV6 && !a.IsIPv6LinkLocal && !IPAddress.IsLoopback(a))
            ?? v4.FirstOrDefault();
        return pick?.ToString();
    }

    static bool SameSubnet(IPAddress a, IPAddress b, IPAddress mask)
    {
        var x = a.GetAddressBytes();
        var y = b.GetAddressBytes();
        var m = mask.GetAddressBytes();
        // IPv6 never matches, so IPv6 peers skip the same-subnet tier.
        if (x.Length != 4 || y.Length != 4 || m.Length != 4) return false;
        for (int i = 0; i < 4; i++)
            if ((x[i] & m[i]) != (y[i] & m[i])) return false;
        return true;
    }

    List<(IPAddress addr, IPAddress mask)> LocalAddresses() => Snapshot().addrs;

    List<IPAddress> LocalIpv6() => Snapshot().v6;

    /// <summary>The interface snapshot, retaken after a network change or once the TTL runs out.
    /// Virtual and loopback adapters are skipped.</summary>
    (long at, List<(IPAddress addr, IPAddress mask)> addrs, List<IPAddress> v6) Snapshot()
    {
        long now = Environment.TickCount64;
        // The generation is read before enumerating, so a change that lands mid-enumeration moves
        // _netGen past the stored value and the next call rebuilds instead of trusting a
        // half-stale list.
        int gen = Volatile.Read(ref _netGen);
        lock (_lock)
        {
            // Cache hit only when no change was signalled and the snapshot is under 60 s old.
            if (gen == _localGen && now - _local.at < LocalAddressesTtlMs) return _local;
        }
        // Enumeration runs outside _lock. Two callers racing here both enumerate, and the later
        // store wins.
        var addrs = new List<(IPAddress addr, IPAddress mask)>();
        var v6 = new List<IPAddress>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback
                    || IsVirtualInterface(nic.Name, nic.Description, nic.NetworkInterfaceType)) continue;
                foreach (var ua in nic.GetIPProperties().UnicastAddresses)
                {
                    var a = ua.Address;
                    if (IPAddress.IsLoopback(a)) continue;
                    if (a.AddressFamily == AddressFamily.InterNetworkV6)
                    {
                        if (!a.IsIPv6LinkLocal && !a.IsIPv4MappedToIPv6) v6.Add(a);
                    }
                    else if (a.AddressFamily == AddressFamily.InterNetwork && nic.SupportsMulticast && !IsApipaIpv4(a))
                    {
                        IPAddress mask;
                        // Where the platform does not implement IPv4Mask, a /24 is assumed. This
                        // only affects the same-subnet preference in PickAddress.
                        try { mask = ua.IPv4Mask; }
                        catch (NotImplementedException) { mask = IPAddress.Parse("255.255.255.0"); }
                        addrs.Add((a, mask));
                    }
                }
            }
        }
        catch (NetworkInformationException) { }
        // A failed enumeration still stores whatever was gathered, possibly nothing, until the
        // next change or the TTL runs out.
        var snapshot = (now, addrs, v6);
        lock (_lock)
        {
            _local = snapshot;
            _localGen = gen;
        }
        return snapshot;
    }

    /// <summary>169.254.0.0/16 (self-assigned IPv4).</summary>
    internal static bool IsApipaIpv4(IPAddress addr)
    {
        if (addr.AddressFamily != AddressFamily.InterNetwork) return false;
        Span<byte> b = stackalloc byte[4];
        // Only 169.254.x.x matches; IPv6 was already rejected above.
        return addr.TryWriteBytes(b, out int written) && written == 4 && b[0] == 169 && b[1] == 254;
    }

    internal static bool IsVirtualInterface(string name, string description, NetworkInterfaceType type)
    {
        // Loopback and tunnel types count as virtual whatever their names.
        if (type is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) return true;
        var n = name ?? "";
        var d = description ?? "";
        // Names starting with "br-" are treated as bridges.
        if (n.StartsWith("br-", StringComparison.OrdinalIgnoreCase)) return true;
        foreach (var marker in VirtualMarkers)
            if (n.Contains(marker, StringComparison.OrdinalIgnoreCase) || d.Contains(marker, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    internal static IReadOnlyList<IPAddress> FilterInterfaceAddresses(string name, string description, NetworkInterfaceType type,
        bool supportsMulticast, IEnumerable<IPAddress> addresses)
    {
        // The same filtering as Snapshot for one adapter, without enumeration. IPv4 and IPv6 come
        // back in one list.
        if (IsVirtualInterface(name, description, type)) return Array.Empty<IPAddress>();
        var result = new List<IPAddress>();
        foreach (var a in addresses)
        {
            if (IPAddress.IsLoopback(a)) continue;
            if (a.AddressFamily == AddressFamily.InterNetwork)
            {
                if (supportsMulticast && !IsApipaIpv4(a)) result.Add(a);
            }
            else if (a.AddressFamily == AddressFamily.InterNetworkV6 && !a.IsIPv6LinkLocal && !a.IsIPv4MappedToIPv6)
            {
                result.Add(a);
            }
        }
        return result;
    }

    /// <summary>Service-instance label: node id capped at 40 chars, dots and backslashes escaped.</summary>
    internal static string InstanceLabel(string nodeId) =>
        "garvora-" + (nodeId.Length > 40 ? nodeId.Substring(0, 40) : nodeId)
            .Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace(".", "\\.", StringComparison.Ordinal);

    /// <summary>Host label: node id capped at 40 chars, lower-case ASCII letters, digits and dashes only.</summary>
    internal static string HostLabel(string nodeId) =>
        new string(("garvora-" + (nodeId.Length > 40 ? nodeId.Substring(0, 40) : nodeId))
            .Select(c => char.IsAsciiLetterOrDigit(c) || c == '-' ? char.ToLowerInvariant(c) : '-')
            .ToArray());

    /// <summary>Escalating backoff and log suppression for receive errors: repeats of the same
    /// error inside the suppression window are counted, not logged.</summary>
    internal sealed class ReceiveErrorThrottle
    {
        readonly long _initialMs;
        readonly long _maxMs;
        readonly long _suppressMs;
        int _consecutiveErrors;
        SocketError? _lastCode;
        long _lastLoggedAtMs;
        int _suppressedCount;

        public ReceiveErrorThrottle(long initialBackoffMs, long maxBackoffMs, long suppressMs)
        {
            // The initial delay is at least 1 ms and the max never below it. A negative
            // suppression window means no suppression.
            _initialMs = Math.Max(1, initialBackoffMs);
            _maxMs = Math.Max(Math.Max(1, initialBackoffMs), maxBackoffMs);
            _suppressMs = Math.Max(0, suppressMs);
        }

        /// <summary>Returns the line to log (null when suppressed) and the backoff to wait.</summary>
        public (string? line, long backoffMs) OnError(SocketError code, long nowMs)
        {
            // The shift is capped at 10 (x1024) so it cannot overflow. With defaults the waits are
            // 100, 200, 400, 800, 1600, 3200, then 5000 ms onward.
            int shift = Math.Min(_consecutiveErrors, 10);
            long backoff = Math.Min(_maxMs, _initialMs << shift);
            // Counted after computing, so the first error waits exactly the initial delay.
            _consecutiveErrors++;
            // Same code within the window: counted, not logged, and the backoff still applies.
            if (_lastCode == code && _suppressMs > 0 && nowMs - _lastLoggedAtMs < _suppressMs)
            {
                _suppressedCount++;
                return (null, backoff);
            }
            string line;
            // The first line logged after suppression reports how many repeats were hidden, naming
            // the earlier code when it changed.
            if (_suppressedCount > 0 && _lastCode == code)
                line = $"lan mdns: receive: {code} (suppressed {_suppressedCount} repeated)";
            else if (_suppressedCount > 0 && _lastCode is { } previous)
                line = $"lan mdns: receive: {code} (previous {previous} suppressed {_suppressedCount}x)";
            else
                line = $"lan mdns: receive: {code}";
            _lastCode = code;
            _lastLoggedAtMs = nowMs;
            _suppressedCount = 0;
            return (line, backoff);
        }

        /// <summary>Resets the backoff; returns a recovery line when errors were suppressed.</summary>
        public string? OnSuccess()
        {
            _consecutiveErrors = 0;
            // Nothing was suppressed: no recovery line, and the last code is forgotten so the next
            // error logs at once.
            if (_suppressedCount <= 0)
            {
                _lastCode = null;
                return null;
            }
            var last = _lastCode;
            int count = _suppressedCount;
            _suppressedCount = 0;
            _lastCode = null;
            return $"lan mdns: receive recovered (suppressed {count} repeated {last})";
        }
    }
}
