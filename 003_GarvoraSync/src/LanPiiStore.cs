using System.Text.Json.Nodes;
using Garvora.Core.Platform;

namespace Garvora.Sync;

/// <summary>
/// Owner-side, in-memory-backed LAN-PII hot store. The owner holds incoming
/// LAN customer contact snapshots, most-recent-wins per (kind,entityId) under
/// the shared LAN total order. The contact PII lives in process memory, is
/// erased on the authoritative terminal transition, pruned by the two-tier
/// TTL, and wiped at owner shutdown. Headless core — no UI dependency.
/// </summary>
public sealed class LanPiiStore
{
    /// <summary>Cloud-reachable retention: 24 hours since the snapshot was stored
    /// (the staleness clock resets whenever a newer snapshot is accepted).</summary>
    public const long OnlineTtlMs = 24L * 3600 * 1000;

    /// <summary>Cloud-unreachable retention: 7 days since the snapshot was stored.</summary>
    public const long OfflineMaxTtlMs = 7L * 24 * 3600 * 1000;

    /// <summary>
    /// EntityId holds the normalized id, and StoredAtMs is the owner's receipt instant that both
    /// retention tiers measure from.
    /// </summary>
    public sealed record Record(string Kind, string EntityId, string? OperationId,
        LanWaiterStamp Stamp, JsonObject Data, long StoredAtMs);

    private readonly ISecretStore? _secrets;
    private readonly string? _secretKey;
    private readonly object _lock = new();
    private readonly Dictionary<(string Kind, string EntityId), Record> _records = new();

    /// <param name="secrets">Optional OS credential store. When supplied the table
    /// is mirrored through <see cref="ISecretStore"/>: write-through on every
    /// put/erase/prune, load on construction, delete on wipe. A null store keeps
    /// the purely in-memory behaviour.</param>
    public LanPiiStore(ISecretStore? secrets = null, string? secretKey = null)
    {
        _secrets = secrets;
        _secretKey = secretKey;
        // Loading runs in the constructor, and any failure leaves the store empty instead of
        // throwing.
        LoadFromSecrets();
    }

    public int Count { get { lock (_lock) return _records.Count; } }

    /// <summary>Most-recent-wins accept: accepted iff no stored snapshot exists OR
    /// the incoming stamp is strictly greater. <paramref name="nowMs"/> is the
    /// owner's receipt instant used as the staleness clock.</summary>
    public bool Put(string kind, string entityId, string? operationId, LanWaiterStamp stamp,
        JsonObject data, long nowMs)
    {
        if (string.IsNullOrEmpty(kind) || string.IsNullOrEmpty(entityId)) return false;
        // A stamp in the owner's future is malformed/hostile: reject it.
        // 120 s of plausible clock skew.
        if (stamp.At > nowMs + 120_000) return false;
        // Normalizing before building the key makes "ab12" and "AB12" the same order entry, and
        // the stored record carries the normalized id.
        var id = NormalizeId(kind, entityId);
        var key = (kind, id);
        lock (_lock)
        {
            // An equal stamp is rejected too, so a redelivered snapshot returns false and leaves
            // StoredAtMs unchanged.
            if (_records.TryGetValue(key, out var existing) && stamp.CompareTo(existing.Stamp) <= 0)
                return false;
            // The data is deep-cloned so later changes to the caller's object never reach the
            // store.
            _records[key] = new Record(kind, id, operationId, stamp, (JsonObject)data.DeepClone(), nowMs);
            // Persisting under the lock keeps the mirrored table in the same order of changes as
            // memory.
            SaveToSecretsLocked();
            return true;
        }
    }

    /// <summary>Clone of the stored data, or null when absent.</summary>
    public JsonObject? Get(string kind, string entityId)
    {
        var key = (kind, NormalizeId(kind, entityId));
        lock (_lock)
            return _records.TryGetValue(key, out var r) ? (JsonObject)r.Data.DeepClone() : null;
    }

    /// <summary>Every stored {kind,entityId,stamp,data}, with cloned data.</summary>
    public IReadOnlyList<Record> All()
    {
        lock (_lock)
            return _records.Values.Select(r => r with { Data = (JsonObject)r.Data.DeepClone() }).ToList();
    }

    /// <summary>Explicit erase of the stored snapshot for one entity.</summary>
    public bool EraseEntity(string kind, string entityId)
    {
        var key = (kind, NormalizeId(kind, entityId));
        lock (_lock)
        {
            if (!_records.Remove(key)) return false;
            SaveToSecretsLocked();
            return true;
        }
    }

    /// <summary>Authoritative-terminal observation hook: erase iff the confirmed
    /// order status is terminal (taking a pending shipment into account).</summary>
    public bool OnOrderStatus(string orderId, string? status, bool shipmentPending = false) =>
        LanPii.IsOrderTerminal(status, shipmentPending) && EraseEntity("orders", orderId);

    /// <summary>
    /// Returns false both for a non-terminal status and when no entry exists. A non-terminal status
    /// never erases.
    /// </summary>
    public bool OnReservationStatus(string reservationId, string? status) =>
        LanPii.IsReservationTerminal(status) && EraseEntity("reservations", reservationId);

    /// <summary>Two-tier retention prune: cloud-reachable → OnlineTtlMs,
    /// cloud-unreachable → OfflineMaxTtlMs, each measured from the entry's
    /// stored instant. Returns entries removed.</summary>
    public int Prune(long nowMs, bool cloudOnline)
    {
        var ttl = cloudOnline ? OnlineTtlMs : OfflineMaxTtlMs;
        // Only entries strictly older than the cutoff are removed. For example, online at nowMs
        // 100,000,000 gives a cutoff of 13,600,000, and an entry stored at exactly 13,600,000
        // stays.
        var cutoff = nowMs - ttl;
        lock (_lock)
        {
            // Keys are collected first so the dictionary isn't changed while the query still
            // enumerates it.
            var stale = _records.Where(kv => kv.Value.StoredAtMs < cutoff).Select(kv => kv.Key).ToList();
            // When nothing is removed, nothing is written to the credential store.
            if (stale.Count == 0) return 0;
            foreach (var key in stale) _records.Remove(key);
            SaveToSecretsLocked();
            return stale.Count;
        }
    }

    /// <summary>Shutdown wipe: discard every cached snapshot — in memory AND the
    /// OS credential store.</summary>
    public void Wipe()
    {
        lock (_lock)
        {
            // Memory is cleared first, so the in-memory copy is gone even when the credential
            // delete below fails.
            _records.Clear();
            if (_secrets != null && !string.IsNullOrEmpty(_secretKey))
            {
                try { _secrets.Delete(_secretKey!); } catch (Exception) { /* best-effort */ }
            }
        }
    }

    /// <summary>Orders keys are case-insensitive: normalize the entity id to
    /// uppercase so every caller shares one canonical map key.</summary>
    private static string NormalizeId(string kind, string entityId) =>
        kind == "orders" ? entityId.ToUpperInvariant() : entityId;

    private void LoadFromSecrets()
    {
        if (_secrets == null || string.IsNullOrEmpty(_secretKey)) return;
        try
        {
            // A missing, unreadable or malformed credential lands in the catch below and leaves
            // the store empty.
            var root = LanJson.Parse(_secrets.Read(_secretKey!));
            if (root?["records"] is not JsonArray records) return;
            lock (_lock)
            {
                foreach (var node in records)
                {
                    if (node is not JsonObject env) continue;
                    var kind = JsonText.Str(env, "kind");
                    var entityId = JsonText.Str(env, "entityId");
                    var origin = JsonText.Str(env, "origin");
                    var at = LanJson.LanLong(env, "at");
                    var seq = LanJson.LanLong(env, "seq");
                    var storedAt = LanJson.LanLong(env, "storedAt");
                    // A malformed entry is skipped on its own, and the rest still load.
                    if (kind is null || entityId is null || origin is null
                        || at is null || seq is null || storedAt is null) continue;
                    if (env["data"] is not JsonObject data) continue;
                    // Ids are normalized again on load. If two persisted entries normalize to one
                    // key, only the later one remains.
                    var id = NormalizeId(kind, entityId);
                    // Rev is not part of the envelope, so a reloaded stamp has Rev 0 and any
                    // incoming stamp with a higher Rev outranks it. StoredAt is kept, so retention
                    // counts from the original receipt, not from load.
                    _records[(kind, id)] = new Record(kind, id, JsonText.Str(env, "op"),
                        new LanWaiterStamp(0, at.Value, origin, seq.Value), (JsonObject)data.DeepClone(), storedAt.Value);
                }
            }
        }
        catch (Exception) { /* corrupt/absent envelope ⇒ empty store; never throws into construction */ }
    }

    /// <summary>Write-through of the whole table to the OS credential store,
    /// called with the store lock held. An empty table deletes the credential.</summary>
    private void SaveToSecretsLocked()
    {
        if (_secrets == null || string.IsNullOrEmpty(_secretKey)) return;
        try
        {
            // An empty table deletes the credential rather than writing an empty list.
            if (_records.Count == 0)
            {
                _secrets.Delete(_secretKey!);
                return;
            }
            // Every change rewrites the whole table.
            var records = new JsonArray(default(JsonNodeOptions?));
            foreach (var r in _records.Values)
            {
                // Data is cloned because a JsonNode can have only one parent. Attaching the stored
                // node itself would bind it to this envelope and make the next save fail.
                var envelope = new JsonObject(default(JsonNodeOptions?))
                {
                    ["kind"] = r.Kind, ["entityId"] = r.EntityId,
                    ["at"] = r.Stamp.At, ["origin"] = r.Stamp.Origin, ["seq"] = r.Stamp.Seq,
                    ["storedAt"] = r.StoredAtMs, ["data"] = r.Data.DeepClone()
                };
                // op is omitted when null and reads back as null on load.
                if (r.OperationId != null) envelope["op"] = r.OperationId;
                records.Add(envelope);
            }
            // A failed write is swallowed, so the mirror can lag memory until the next successful
            // save.
            _secrets.Write(_secretKey!, LanJson.Write(new JsonObject(default(JsonNodeOptions?)) { ["v"] = 1, ["records"] = records }));
        }
        catch (Exception) { /* best-effort */ }
    }
}
