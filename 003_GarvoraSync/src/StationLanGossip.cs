/*
 * Gossips revocation state between LAN stations. Accept merges a peer message into bounded local
 * stores and hands unseen revocations to the station. Snapshot serializes the same state for
 * sending, and Fingerprint condenses it into a string that changes whenever any section changes.
 * The relay log, kits and witness sets share one lock, while station revocations are read through
 * the station. A TCP connector maps connect failures to probe results, and a registry client
 * fetches bridge addresses and keeps only valid IPv4 ones.
 */
using System.Text.Json.Nodes;
using Garvora.Sync.Autonomy;

namespace Garvora.Sync;

/// <summary>Epidemic LAN gossip of revocations, recovery log entries, staff kit documents and per-revocation witness sets.
/// Witness sets are merged as sets (a revocation held by this station counts this station as a witness), with relay
/// ceilings and entry-size bounds. Snapshot reads are non-destructive.</summary>
public sealed class StationLanGossip : ILanGossip
{
    /// <summary>
    /// _maxRelay caps the relay log, the kit count and the number of witness sets, and the oldest
    /// insert is evicted first in each.
    /// </summary>
    private readonly ILanStation _station; private readonly string _selfId; private readonly int _maxRelay;
    /// <summary>
    /// MaxItems bounds how many entries are read from any incoming array or object, and the size of
    /// each witness set. MaxItemChars bounds string length and the serialized size of a kit.
    /// </summary>
    const int MaxItems = 512, MaxItemChars = 65536; readonly object _lock = new();
    private readonly List<string> _lrev = new();
    private readonly Dictionary<string, JsonObject> _kits = new(StringComparer.Ordinal);
    /// <summary>
    /// Kit keys in insertion order, used for oldest-first eviction and for snapshot order.
    /// </summary>
    readonly List<string> _kitOrder = new();
    private readonly Dictionary<string, SortedSet<string>> _acks = new(StringComparer.Ordinal);
    /// <summary>
    /// Ack ids in insertion order, used only for eviction, since MergedAcks orders ids itself.
    /// </summary>
    readonly List<string> _ackOrder = new();
    public StationLanGossip(ILanStation station, string selfId, int maxRelay = 256) { _station = station; _selfId = selfId; _maxRelay = maxRelay; }

    public string Fingerprint()
    {
        // Kits contribute only their keys, so the fingerprint changes only when a kit key is added
        // or evicted.
        lock (_lock)
            return string.Join('\n', _station.Revocations) + "\u0001" + string.Join('\n', _lrev) + "\u0001" + string.Join('\n', _kitOrder)
                + "\u0001" + string.Join('\n', MergedAcks().Select(kv => kv.Key + "=" + string.Join(',', kv.Value))); // ack changes re-send so offline peers still complete
    }
    public JsonObject Snapshot()
    {
        lock (_lock)
        {
            var rev = new JsonArray(); foreach (var r in _station.Revocations) rev.Add(r);
            var lrev = new JsonArray(); foreach (var l in _lrev) lrev.Add(l);
            // Stored kits are cloned because a JsonNode can belong to only one parent, and adding
            // the stored node directly would fail.
            var kits = new JsonArray(); foreach (var k in _kitOrder) kits.Add(_kits[k].DeepClone());
            var ackO = new JsonObject();
            foreach (var (id, set) in MergedAcks().ToArray()) { var a = new JsonArray(); foreach (var w in set) a.Add(w); ackO[id] = a; }
            return new JsonObject { ["t"] = "gossip", ["rev"] = rev, ["lrev"] = lrev, ["kits"] = kits, ["acks"] = ackO };
        }
    }
    public bool Accept(string from, JsonObject msg)
    {
        var learned = false;
        // Only revocations missing from this set reach AcceptCloudRevocation. learned becomes true
        // only when the station accepts one.
        var known = _station.Revocations.ToHashSet(StringComparer.Ordinal); // revocations already held are not offered again
        foreach (var r in Strings(msg["rev"])) if (!known.Contains(r) && _station.AcceptCloudRevocation(r)) learned = true;
        lock (_lock)
        {
            // Log entries are deduped by exact text; past the relay ceiling the oldest is dropped.
            foreach (var e in Strings(msg["lrev"])) if (!_lrev.Contains(e)) { _lrev.Add(e); if (_lrev.Count > _maxRelay) _lrev.RemoveAt(0); }
            // A kit needs localStaffId and installationId strings, an installationId other than
            // this station's, and a bounded size. It is keyed "staff@installation" and the first
            // copy wins. With _maxRelay 2 and keys a, b stored, adding c evicts a.
            foreach (var node in ((msg["kits"] as JsonArray) ?? []).Take(MaxItems))
                if (node is JsonObject k && JsonText.Str(k, "localStaffId") is { } l && JsonText.Str(k, "installationId") is { } sid && sid != _selfId
                        && k.ToJsonString().Length <= MaxItemChars)
                {
                    var key = l + "@" + sid; if (!_kits.ContainsKey(key)) { _kits[key] = (JsonObject)k.DeepClone(); _kitOrder.Add(key); while (_kitOrder.Count > _maxRelay) { _kits.Remove(_kitOrder[0]); _kitOrder.RemoveAt(0); } }
                }
            // A message without an acks object still returns whether a revocation was learned.
            if (msg["acks"] is not JsonObject ao) return learned;
            foreach (var (id, w) in ao.Take(MaxItems))
            {
                if (id.Length > MaxItemChars) continue;
                if (!_acks.TryGetValue(id, out var set))
                {
                    // A new id is appended to the order. Once the count passes _maxRelay, the
                    // oldest id is dropped together with its witnesses.
                    _acks[id] = set = new SortedSet<string>(StringComparer.Ordinal); _ackOrder.Add(id);
                    while (_ackOrder.Count > _maxRelay) { _acks.Remove(_ackOrder[0]); _ackOrder.RemoveAt(0); }
                }
                // Witnesses merge as a set, and names beyond MaxItems per id are ignored.
                foreach (var e in Strings(w)) { if (set.Count >= MaxItems) break; set.Add(e); }
            }
        }
        return learned;
    }

    // The ID of a revocation string is the base64url SHA-256 of its exact text. Public so tools can compute it.
    public static string RevocationId(string revocation) => Garvora.Sync.Autonomy.B64u.Sha256(revocation);

    // Received witness sets merged with every revocation this station holds.
    SortedDictionary<string, SortedSet<string>> MergedAcks()
    {
        var m = new SortedDictionary<string, SortedSet<string>>(StringComparer.Ordinal);
        // The stored sets are copied so the self-witness added below never enters _acks.
        foreach (var (k, v) in _acks) m[k] = new SortedSet<string>(v, StringComparer.Ordinal);
        foreach (var r in _station.Revocations)
        {
            // A held revocation r with no received acks yields RevocationId(r) mapped to {selfId}.
            var id = RevocationId(r); if (!m.TryGetValue(id, out var set)) m[id] = set = new SortedSet<string>(StringComparer.Ordinal);
            set.Add(_selfId);                                   // this station witnesses every revocation it holds
        }
        return m;
    }
    /// <summary>
    /// A missing or non-array node yields nothing. Non-string elements and strings over
    /// MaxItemChars are dropped.
    /// </summary>
    private static IEnumerable<string> Strings(JsonNode? n) => ((n as JsonArray) ?? []).Take(MaxItems).OfType<JsonValue>()
        .Where(v => v.GetValueKind() == System.Text.Json.JsonValueKind.String).Select(v => v.GetValue<string>()).Where(s => s.Length <= MaxItemChars);
}

/// <summary>I/O failure of a bridge probe, carrying the classified probe result.</summary>
public sealed partial class BridgeProbeException(BridgeProbeResult result) : System.IO.IOException("bridge probe: " + result)
{
    public BridgeProbeResult Result { get; } = result;
}

/// <summary>
/// Opens an IPv4 TCP connection and turns connect failures into classified BridgeProbeException
/// results.
/// </summary>
public sealed class TcpBridgeProbeConnector : IBridgeProbeConnector
{
    public async Task<ILanLink> ConnectAsync(string host, int port, int timeoutMs, CancellationToken ct)
    {
        var client = new System.Net.Sockets.TcpClient(System.Net.Sockets.AddressFamily.InterNetwork);
        // The linked token fires on caller cancellation or after timeoutMs, and both are reported
        // as Timeout.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct); cts.CancelAfter(timeoutMs);
        try { await client.ConnectAsync(System.Net.IPAddress.Parse(host), port, cts.Token).ConfigureAwait(false); }
        catch (System.Net.Sockets.SocketException e) { client.Dispose(); throw new BridgeProbeException(e.SocketErrorCode == System.Net.Sockets.SocketError.ConnectionRefused ? BridgeProbeResult.Refused : BridgeProbeResult.Unreachable); }
        catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException or FormatException or ArgumentException) { client.Dispose(); throw new BridgeProbeException(BridgeProbeResult.Timeout); }
        // The connected client passes to the returned link. It is disposed here only on the
        // failure paths.
        return new TcpLanLink(client, 3000);
    }
}

/// <summary>Default client for the cloud registry that publishes documented static LAN addresses of serving devices.</summary>
public sealed class BridgeRegistryClient
{
    private readonly Func<ValueTask<string>> _apiBase, _idToken; private readonly HttpClient _http;
    /// <summary>
    /// A shared client with a ten-second timeout, created on first use when none is injected.
    /// </summary>
    private static readonly Lazy<HttpClient> DefaultHttp = new(() => new HttpClient { Timeout = TimeSpan.FromSeconds(10) });
    public BridgeRegistryClient(Func<ValueTask<string>> apiBase, Func<ValueTask<string>> idToken, HttpClient? http = null) { _apiBase = apiBase; _idToken = idToken; _http = http ?? DefaultHttp.Value; }

    public async Task<IReadOnlyList<string>> AddressesAsync(string locationId, CancellationToken ct = default)
    {
        // The base address and token are fetched on every call, and the location id is escaped
        // into the query.
        using var req = new HttpRequestMessage(HttpMethod.Get, await _apiBase().ConfigureAwait(false) + "/v1/staff-kit/bridges?" + "id=" + Uri.EscapeDataString(locationId));
        req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + await _idToken().ConfigureAwait(false));
        // The status code is not checked. Any body goes to Parse, which returns an empty list when
        // the bridges array is absent.
        using var res = await _http.SendAsync(req, ct).ConfigureAwait(false);
        return Parse(await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
    }

    /// <summary>Pure extraction of the LAN addresses to which the caller probes.</summary>
    public static IReadOnlyList<string> Parse(string json)
    {
        var list = new List<string>();
        if (JsonText.Parse(json, out _) is not JsonObject o || o["bridges"] is not JsonArray arr) return list;
        foreach (var b in arr.OfType<JsonObject>())
        {
            // The port must be 1–65535, and a bridge without one is skipped entirely.
            if (LanJson.LanInt(b, "lanNodePort") is not int port || port is <= 0 or >= 65536) continue;
            foreach (var node in (b["lanAddrs"] as JsonArray) ?? [])
                if (node is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String
                        && System.Net.IPAddress.TryParse(v.GetValue<string>(), out var ip) && ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                { var s = $"{ip}:{port.ToString(System.Globalization.CultureInfo.InvariantCulture)}"; if (!list.Contains(s)) list.Add(s); }
        }
        return list;
    }
}
