/*
 * Builds and merges one gossip message of cloud revocations, local revocations, staff kits and
 * revocation acknowledgements. Snapshot serializes the station's state together with relayed kits
 * and merged acks. Accept passes incoming revocations and kits for this installation to the
 * station, queues other kits in a first-in-first-out relay capped at maxRelay, and unions incoming
 * acks. Fingerprint joins the same data so callers can detect change, and Confirmations reads
 * merged acks for one revocation. Relay and ack state share one lock.
 */
namespace Garvora.Sync.Autonomy;

using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>The station's <see cref="ILanGossip"/>: revocations, confirmations and outgoing
/// kits exchanged with peers as one message.
///
/// Incoming lists are bounded in item count and item size. Kits meant for other installations
/// are kept in a bounded relay and passed on in later snapshots.</summary>
public sealed class PosLanGossip : ILanGossip
{
    private PosStation _station;
    private string _selfId;
    private int _maxRelay;
    /// <summary>
    /// At most this many entries are read from each incoming list or ack object; longer strings and
    /// larger kits are skipped.
    /// </summary>
    private const int MaxItems = 512;
    private const int MaxItemChars = 64 * 1024;
    private readonly object _lock;
    private readonly Dictionary<string, LocalStaffKit> _relay;
    private readonly List<string> _relayOrder;
    /// <summary>
    /// Acknowledgements learned from peers, keyed by revocation id, each holding an ordinal-sorted
    /// set of actor ids.
    /// </summary>
    private readonly Dictionary<string, SortedSet<string>> _acks;

    public PosLanGossip(PosStation station, string selfId, int maxRelay = 256)
    {
        _station = station;
        _selfId = selfId;
        _maxRelay = maxRelay;
        _lock = new object();
        _relay = new(StringComparer.Ordinal);
        _relayOrder = [];
        _acks = new(StringComparer.Ordinal);
    }

    public string Fingerprint()
    {
        var s = _station.State;
        lock (_lock)
        {
            // Sections are split by U+0001 and entries by newline, so moving an item from one list
            // to another changes the result.
            return string.Join('\n', s.Revocations) + "\u0001"
                + string.Join('\n', s.LocalRevocations) + "\u0001"
                + string.Join('\n', s.OutgoingKits.Select(KitKey)) + "\u0001"
                + string.Join('\n', _relayOrder) + "\u0001"
                + string.Join('\n', MergedAcks(s).Select(kv => kv.Key + "=" + string.Join(',', kv.Value)));
        }
    }

    public JsonObject Snapshot()
    {
        var s = _station.State;
        lock (_lock)
        {
            JsonArray rev = [], lrev = [], kits = [];
            foreach (string r in s.Revocations) rev.Add(r);
            foreach (string r in s.LocalRevocations) lrev.Add(r);
            // A kit present in both OutgoingKits and the relay is sent once, and because of the
            // Concat order the local copy is the one kept.
            HashSet<string> seen = new(StringComparer.Ordinal);
            foreach (var k in s.OutgoingKits
                .Concat(_relayOrder.Select(x => _relay[x])))
            {
                if (seen.Add(KitKey(k))) kits.Add(KitJson(k));
            }
            JsonObject acks = [];
            foreach (var (rid, actors) in MergedAcks(s))
            {
                var arr = new JsonArray();
                foreach (var a in actors) arr.Add(a);
                acks[rid] = arr;
            }
            return new()
            {
                ["t"] = "gossip",
                ["rev"] = rev,
                ["lrev"] = lrev,
                ["kits"] = kits,
                ["acks"] = acks
            };
        }
    }

    public bool Accept(string from, JsonObject msg)
    {
        bool changed = false;
        foreach (string r in Strings(msg["rev"]))
            if (!_station.State.Revocations.Contains(r) && _station.AcceptCloudRevocation(r)) changed = true;
        foreach (string r in Strings(msg["lrev"]))
        {
            if (!_station.State.LocalRevocations.Contains(r))
            {
                // A local revocation counts as a change only when AcceptRevocation returns true
                // and the list actually grew.
                long n = _station.State.LocalRevocations.Count;
                if (_station.AcceptRevocation(r) && _station.State.LocalRevocations.Count > n) changed = true;
            }
        }
        foreach (var node in ((msg["kits"] as JsonArray) ?? []).Take(MaxItems))
        {
            if (node is not JsonObject obj) continue;
            if (obj.ToJsonString().Length > MaxItemChars) continue;
            var kit = KitOf(obj);
            if (kit is null) continue;
            // Kits for this installation go to the station only when no local staff entry has the
            // same id, and they are not relayed.
            if (kit.InstallationId == _selfId)
            {
                if (_station.State.LocalStaff.All(x => x.LocalStaffId != kit.LocalStaffId))
                    _station.AcceptKit(kit);
                continue;
            }
            lock (_lock)
            {
                var key = KitKey(kit);
                // A duplicate keeps its old position, so eviction follows first arrival; with
                // maxRelay 256, the 257th distinct kit evicts the oldest one.
                if (_relay.ContainsKey(key)) continue;
                _relay[key] = kit;
                _relayOrder.Add(key);
                while (_relayOrder.Count > _maxRelay)
                {
                    _relay.Remove(_relayOrder[0]);
                    _relayOrder.RemoveAt(0);
                }
            }
        }
        if (msg["acks"] is JsonObject acksObj)
        {
            lock (_lock)
            {
                foreach (var (rid, node) in acksObj.Take(MaxItems))
                {
                    // Merging acks does not set changed, so a message that brings only acks or
                    // relayed kits returns false.
                    if (!_acks.TryGetValue(rid, out var set)) _acks[rid] = set = new(StringComparer.Ordinal);
                    foreach (var a in Strings(node)) set.Add(a);
                }
            }
        }
        return changed;
    }

    public IReadOnlySet<string> Confirmations(string revocation)
    {
        lock (_lock)
        {
            // An unknown revocation yields an empty set.
            return MergedAcks(_station.State).TryGetValue(StationLanGossip.RevocationId(revocation), out var v)
                ? v : new SortedSet<string>();
        }
    }

    private SortedDictionary<string, SortedSet<string>> MergedAcks(PosStationState s)
    {
        var acks = new SortedDictionary<string, SortedSet<string>>(StringComparer.Ordinal);
        // Peer sets are copied, so the result stays usable after the lock is released; then every
        // revocation the station holds gets this station's own id.
        foreach (var (rid, set) in _acks)
            acks[rid] = new SortedSet<string>(set, StringComparer.Ordinal);
        foreach (string r in s.Revocations.Concat(s.LocalRevocations))
        {
            var rid = StationLanGossip.RevocationId(r);
            if (!acks.TryGetValue(rid, out var set)) acks[rid] = set = new(StringComparer.Ordinal);
            set.Add(_selfId);
        }
        return acks;
    }

    /// <summary>
    /// Staff id plus installation id, used to deduplicate both the relay and the snapshot.
    /// </summary>
    private static string KitKey(LocalStaffKit k) => k.LocalStaffId + "@" + k.InstallationId;

    public static JsonObject KitJson(LocalStaffKit k)
        => JsonSerializer.SerializeToNode(k, PosStateJson.Options)!.AsObject();

    public static LocalStaffKit? KitOf(JsonObject o)
    {
        try
        {
            var k = JsonSerializer.Deserialize<LocalStaffKit>(o, PosStateJson.Options);
            // Kits missing a staff id, installation id or Child, and JSON that fails to bind,
            // become null, so Accept skips them.
            return k is null || string.IsNullOrEmpty(k.LocalStaffId) || string.IsNullOrEmpty(k.InstallationId) ||
                   string.IsNullOrEmpty(k.Child) ? null : k;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// A node that is not an array reads as empty; the size filter runs after Take, so fewer than
    /// MaxItems strings may remain.
    /// </summary>
    private static IEnumerable<string> Strings(JsonNode? n)
        => (n as JsonArray ?? []).Take(MaxItems)
            .OfType<JsonValue>()
            .Where(v => v.GetValueKind() == JsonValueKind.String)
            .Select(v => v.GetValue<string>())
            .Where(s => s.Length <= MaxItemChars);
}
