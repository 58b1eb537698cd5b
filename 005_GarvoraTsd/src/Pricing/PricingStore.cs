/*
 * Keeps per-identity pricing bookkeeping (repricing and audit entries per session, advisory
 * "later" labels per warehouse) in memory and mirrors it to one JSON file. The state is loaded
 * lazily on first access. Every change goes through Update, which applies a pure function to the
 * current state under a lock, stores the result, writes the file and then raises Changed. The Add
 * and Remove helpers build new dictionaries rather than mutating the old ones, so a state object
 * already handed out never changes underneath its holder. Encode and Decode convert between the
 * state and the stored JSON, and the caps are applied only when encoding.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Platform;
using Garvora.Tsd.Lookup;

namespace Garvora.Tsd.Pricing;

// Bijlage A §4 pricing persistence: `tsd/pricing/<saveFileHash>.json` under
// the shared data root. Three Maps keyed by sessionId (repricing, audit) /
// warehouseId (later), capped at the newest 100 sessions, and the later
// Map capped per warehouse at 2000 (review §3.1, §3.2).
// Corrupt or missing file → empty state. Read-modify-write serialized; the
// file is written via a temp file + rename inside a single directory.
public sealed class PricingStore
{
    public const int KeepSessions = 100;
    public const int KeepLater = 2000;

    // One instance per file path per process — a window that opens the same
    // identity's pricing twice shares one instance, so a state change made
    // through one reaches the other instead of being shadowed by a stale
    // in-memory cache.
    public static PricingStore Shared(AppDataLayout layout, string identity)
    {
        // A candidate store is built before taking the lock; if a store for the same path is
        // already registered, the candidate is dropped and the registered one is returned.
        PricingStore store = ForIdentity(layout, identity);
        lock (Stores)
            return Stores.TryGetValue(store.FilePath ?? "", out PricingStore? existing)
                ? existing
                : Stores[store.FilePath ?? ""] = store;
    }

    private static readonly Dictionary<string, PricingStore> Stores = new(StringComparer.Ordinal);

    public static PricingStore ForIdentity(AppDataLayout layout, string identity)
    {
        // The identity's hash is written in lowercase hex, so each identity maps to exactly one
        // file name.
        string file = CollectStore.JavaHash(identity).ToString("x", CultureInfo.InvariantCulture) + ".json";
        return new(Path.Combine(layout.Root, "tsd", "pricing", file));
    }

    private readonly object _lock = new();
    private PricingState _state = new();
    private bool _loaded;

    public PricingStore(string path) => FilePath = path;

    public string? FilePath { get; }

    public PricingState State { get { lock (_lock) { EnsureLoaded(); return _state; } } }

    public PricingState Load() => State;

    public PricingState Update(Func<PricingState, PricingState> fn)
    {
        PricingState next;
        lock (_lock)
        {
            EnsureLoaded();
            // The function runs while the lock is held, so it must not call back into Update from
            // another thread or block for long.
            next = fn(_state);
            _state = next;
            // If the write fails, the new state still takes effect in memory, and the file may lag
            // behind it until the next successful write.
            Persist(next);
        }
        // Raised after the lock is released, so handlers do not run while holding it.
        Changed?.Invoke(next);
        return next;
    }

    public event Action<PricingState>? Changed;

    public PricingState AddRepricing(string sessionId, RepricingEntry e) => Update(s =>
    {
        // `with { }` makes a shallow copy; the Repricing map is then replaced rather than
        // modified, which leaves the previous state intact.
        PricingState next = s with { };
        next.Repricing = With(s.Repricing, sessionId, [.. s.RepricingOf(sessionId), e]);
        return next;
    });

    public PricingState AddAudit(string sessionId, AuditEntry e) => Update(s =>
    {
        PricingState next = s with { };
        next.Audit = With(s.Audit, sessionId, [.. s.AuditOf(sessionId), e]);
        return next;
    });

    public PricingState AddLater(string warehouseId, IEnumerable<LaterLabel> labels) => Update(s => s with
    {
        Later = With(s.Later, warehouseId, LaterLabel.Merge(s.LaterOf(warehouseId), labels))
    });

    // Movement (or deletion) removes the advisory row (review §4.10).
    public PricingState RemoveLater(string warehouseId, IEnumerable<string> productIds)
    {
        // The ids are collected once, before Update, so the filter looks each one up in a set
        // (ordinal comparison) instead of enumerating the caller's sequence for every label.
        HashSet<string> ids = productIds.ToHashSet(StringComparer.Ordinal);
        return Update(s => s with
        {
            Later = With(s.Later, warehouseId,
                s.LaterOf(warehouseId).Where(l => !ids.Contains(l.ProductId)).ToList())
        });
    }

    private static IReadOnlyDictionary<string, IReadOnlyList<T>> With<T>(
        IReadOnlyDictionary<string, IReadOnlyList<T>> map, string key, IReadOnlyList<T> value)
    {
        // The map is copied into a new dictionary before the key is set, so the source map, which
        // may belong to an older state, is never mutated.
        Dictionary<string, IReadOnlyList<T>> next = new(map, StringComparer.Ordinal) { [key] = value };
        return next;
    }

    private void EnsureLoaded()
    {
        if (_loaded) return;
        // The flag is set before reading, so a failed or corrupt load is not retried; the store
        // carries on with an empty state and will overwrite the file on the next Update.
        _loaded = true;
        if (FilePath is null) return;
        try
        {
            _state = Decode(File.Exists(FilePath) ? TsdJson.ParseObject(File.ReadAllText(FilePath)) : null);
        }
        catch (Exception)
        {
            _state = new PricingState();
        }
    }

    private void Persist(PricingState s)
    {
        if (FilePath is null) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            string tmp = FilePath + ".tmp";
            // The temp file sits next to the target, so the following Move is a rename inside one
            // directory.
            File.WriteAllText(tmp, Encode(s).ToJsonString());
            File.Move(tmp, FilePath, overwrite: true);
        }
        catch (Exception)
        {
            // best effort; pricing bookkeeping never blocks picking
        }
    }

    public static JsonObject Encode(PricingState s)
    {
        JsonObject later = new();
        foreach ((string wid, IReadOnlyList<LaterLabel> labels) in s.Later)
            later[wid] = new JsonArray(labels.TakeLast(KeepLater).Select(x => (JsonNode)x.ToJson()).ToArray());
        return new JsonObject
        {
            ["v"] = 1,
            ["repricing"] = Caps(s.Repricing, e => e.ToJson()),
            ["audit"] = Caps(s.Audit, e => e.ToJson()),
            ["later"] = later,
        };
    }

    public static PricingState Decode(JsonObject? o)
    {
        if (o is null) return new PricingState();
        Dictionary<string, IReadOnlyList<LaterLabel>> later = new(StringComparer.Ordinal);
        foreach ((string key, JsonNode? v) in TsdJson.Obj(o, "later") ?? [])
            later[key] = LaterLabel.ParseAll(v as JsonArray);
        return new PricingState
        {
            Repricing = Entries(TsdJson.Obj(o, "repricing"), RepricingEntry.Parse),
            Audit = Entries(TsdJson.Obj(o, "audit"), AuditEntry.Parse),
            Later = later,
        };
    }

    internal static JsonObject Caps<T>(IReadOnlyDictionary<string, IReadOnlyList<T>> m, Func<T, JsonObject> f)
    {
        JsonObject result = new();
        // "Newest" here means greatest in ordinal string order. For example, "s2" ranks above
        // "s10" because '2' > '1', so the kept sessions match the actual newest ones only if
        // session ids sort that way.
        foreach ((string key, IReadOnlyList<T> list) in m.OrderByDescending(x => x.Key, StringComparer.Ordinal).Take(KeepSessions))
            result[key] = new JsonArray(list.Select<T, JsonNode>(x => f(x)).ToArray());
        return result;
    }

    internal static Dictionary<string, IReadOnlyList<T>> Entries<T>(JsonObject? m, Func<JsonObject, T?> parse)
        where T : class
    {
        Dictionary<string, IReadOnlyList<T>> result = new(StringComparer.Ordinal);
        foreach ((string key, JsonNode? v) in m ?? [])
            result[key] = (v as JsonArray ?? []).Select(n => parse(n as JsonObject)).OfType<T>().ToList();
        return result;
    }
}
