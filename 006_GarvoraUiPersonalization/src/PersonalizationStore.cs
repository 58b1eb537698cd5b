using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.UiPersonalization;

/// <summary>
/// One JSON file per browser/profile. A single `PersonalizationStore` instance must be
/// shared across controllers (register as a singleton) because `_lock` is per-instance;
/// two stores on the same path would interleave reads/writes of the same file. Atomic
/// write-then-move; an unreadable store is copied to .corrupt and reset.
///
/// Locking is synchronous (`lock`, not `SemaphoreSlim.WaitAsync`), so properties/methods
/// here are sync, not async.
/// </summary>
public sealed class PersonalizationStore
{
    public const string FileName       = "ui-personalization.json";
    public const string StoreSchema    = "garvora-ui-personalization-store/v1";
    public const int    MaxPending     = 200;

    readonly string _path;
    JsonObject _doc;
    /// Counts successful writes.
    /// Guarded by `_lock` internally: it is mutated only inside `Save()`.
    public int Writes { get; private set; }

    readonly object _lock = new();

    public PersonalizationStore(string path)
    {
        _path = path;
        _doc = Load(path);
    }

    // ── presets ───────────────────────────────────────────────────────────────

    public bool Flag(string name)
    {
        // A missing or non-boolean flag reads as false.
        lock (_lock)
            return _doc["flags"]?[name] is JsonValue v && v.TryGetValue<bool>(out var b) && b;
    }

    public string DeviceId()
    {
        lock (_lock)
        {
            // A stored id is reused only if PrefKeys accepts it. Otherwise a new id is generated
            // and saved.
            if (_doc["deviceId"] is JsonValue v && v.TryGetValue<string>(out var id) && PrefKeys.IsDeviceId(id))
                return id;
            var bytes = RandomNumberGenerator.GetBytes(12);
            // 12 bytes make 16 base64 characters with no padding. The URL-safe alphabet avoids '+'
            // and '/'.
            var s = Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            _doc["deviceId"] = s;
            Save();
            return s;
        }
    }

    public bool OptedIn(string identityKey)
    {
        lock (_lock)
            return _doc["optIn"]?[identityKey] is JsonValue v && v.TryGetValue<bool>(out var b) && b;
    }

    public void SetOptIn(string identityKey, bool on)
    {
        lock (_lock)
        {
            // Unchanged values cause no write, so Writes counts only real changes.
            if (OptedIn(identityKey) == on) return;  // false wake-up guard
            var o = _doc["optIn"] as JsonObject ?? new JsonObject();
            if (on) o[identityKey] = true; else o.Remove(identityKey);
            _doc["optIn"] = o;
            Save();
        }
    }

    public SyncedDoc? Synced(string identityKey)
    {
        lock (_lock)
        {
            if (_doc["synced"]?[identityKey] is not JsonObject o) return null;
            // An entry without an integer rev reads as absent.
            return o["rev"] is JsonValue rv && rv.TryGetValue<int>(out var rev)
                ? new SyncedDoc(Str(o, "etag"), rev, Str(o, "preset"))
                : null;
        }
    }

    public void SetSynced(string identityKey, SyncedDoc? doc)
    {
        lock (_lock)
        {
            if (Synced(identityKey) == doc) return; // false wake-up guard
            var map = _doc["synced"] as JsonObject ?? new JsonObject();
            if (doc is null) map.Remove(identityKey);
            else map[identityKey] = new JsonObject { ["etag"] = doc.ETag, ["rev"] = doc.Rev, ["preset"] = doc.Preset };
            _doc["synced"] = map;
            Save();
        }
    }

    public IReadOnlyList<PendingPatch> Pending()
    {
        lock (_lock)
        {
            var list = new List<PendingPatch>();
            if (_doc["pending"] is not JsonArray arr) return list;
            foreach (var n in arr)
            {
                if (n is not JsonObject o) continue;   // foreign corrupt entry: skip
                var ik = Str(o, "identityKey"); if (ik is null) continue;
                var doc = Str(o, "document"); if (doc is null) continue;
                var mid = Str(o, "mutationId");
                if (mid is null || !PrefKeys.IsMutationId(mid)) continue;
                // A missing patch defaults to "{}" and a missing queuedAt defaults to "".
                list.Add(new PendingPatch(ik, doc, mid, Str(o, "patch") ?? "{}", Str(o, "queuedAt") ?? ""));
            }
            return list;
        }
    }

    public bool Enqueue(PendingPatch p)
    {
        // This check runs before the lock, so a bad id throws without touching the store.
        if (!PrefKeys.IsMutationId(p.MutationId))  // a CLIENT bug, so fail loudly
            throw new PrefKeyException("bad_mutation");
        lock (_lock)
        {
            // The duplicate check runs before the cap, so a repeat returns false even when the
            // queue is full. It only sees entries that Pending() accepts.
            if (Pending().Any(x => x.MutationId == p.MutationId)) return false; // exactly-once
            var arr = _doc["pending"] as JsonArray ?? new JsonArray();
            // The cap counts raw array entries, including entries that Pending() skips.
            if (arr.Count >= MaxPending) return false;   // load shedding — capped
            arr.Add(new JsonObject
            {
                ["identityKey"] = p.IdentityKey, ["document"] = p.Document,
                ["mutationId"] = p.MutationId, ["patch"] = p.PatchJson,
                ["queuedAt"] = p.QueuedAt,
            });
            _doc["pending"] = arr;
            Save();
            return true;
        }
    }

    /// A 2xx/4xx SETTLES the entry. Anything else leaves it in place.
    public void Settle(string mutationId, ResponseClass cls)
    {
        lock (_lock)
        {
            var remaining = DeviceQueue.Settle(Pending(), mutationId, cls);
            // Nothing is rewritten unless the settled list is shorter than the current one.
            if (remaining.Count == Pending().Count) return;
            // A JsonNode can belong to only one parent, so surviving entries are deep-cloned into
            // the new array. This filter also drops entries that are not objects or have no string
            // mutationId.
            _doc["pending"] = new JsonArray(_doc["pending"]!.AsArray()
                .Where(n => n is JsonObject o && Str(o, "mutationId") is { } mid && mid != mutationId)
                .Select(n => n!.DeepClone()).ToArray());
            Save();
        }
    }

    // ── device values ────────────────────────────────────────────────────────

    public Dictionary<string, object?> DeviceValues(PrefIdentity id, string nodeId)
    {
        lock (_lock)
        {
            if (_doc["device"]?[PrefKeys.CacheKey(id)]?[nodeId] is not JsonObject o)
                return new Dictionary<string, object?>();
            return o.ToDictionary(kv => kv.Key, kv => PrefJson.From(kv.Value));
        }
    }

    /// Returns a machine error code, or null. Validation against the bounded enum lives
    /// in `ViewSpec.CheckOptionValue` — reused, not re-implemented, so a device option
    /// can never drift from a latest/preset one on what it accepts.
    public string? SetDeviceValue(PrefIdentity id, ViewSpec spec, string optionId, object? value)
    {
        var opt = spec.Options.FirstOrDefault(o => o.Id == optionId);
        if (opt is null) return "unknown_option";
        if (opt.Scope != "device") return "not_device_scope";
        var bad = ViewSpec.CheckOptionValue(opt, value);
        if (bad is not null) return bad;
        lock (_lock)
        {
            // Setting an equal value is a no-op and does not write.
            if (DeviceValues(id, spec.NodeId).TryGetValue(optionId, out var prev) && PrefJson.Same(prev, value)) return null;
            var dev = _doc["device"] as JsonObject ?? new JsonObject();
            var cache = dev[PrefKeys.CacheKey(id)] as JsonObject ?? new JsonObject();
            var nodeObj = cache[spec.NodeId] as JsonObject ?? new JsonObject();
            // The value is stored as a freshly parsed node owned by this document.
            nodeObj[optionId] = JsonNode.Parse(PrefJson.Write(value));
            cache[spec.NodeId] = nodeObj;
            dev[PrefKeys.CacheKey(id)] = cache;
            _doc["device"] = dev;
            Save();
            return null;
        }
    }

    // ── forget ───────────────────────────────────────────────────────────────

    /// One person's rows — their opt-in, their synced state, queued patches under their
    /// store identity key and their device cache keys — nothing else's.
    public void ForgetPerson(string identityKey)
    {
        lock (_lock)
        {
            var touched = false;
            if (_doc["optIn"] is JsonObject opt && opt.Remove(identityKey)) touched = true;
            if (_doc["synced"] is JsonObject syn && syn.Remove(identityKey)) touched = true;
            if (_doc["pending"] is JsonArray arr)
            {
                var kept = arr.Where(n => n is not JsonObject o || Str(o, "identityKey") != identityKey).ToList();
                if (kept.Count != arr.Count)
                {
                    // The kept nodes still belong to the old array, so they are cloned. Entries
                    // that are not objects are kept here.
                    _doc["pending"] = new JsonArray(kept.Select(n => n!.DeepClone()).ToArray());
                    touched = true;
                }
            }
            if (_doc["device"] is JsonObject dev)
            {
                // ToList snapshots the matching keys before any Remove changes `dev`.
                foreach (var key in dev.Select(kv => kv.Key).Where(k => SameIdentity(k, identityKey)).ToList())
                {
                    dev.Remove(key); touched = true;
                }
            }
            if (touched) Save();
        }
    }

    /// Every stored identity of this actor at this brand and app — the store keys carry
    /// `brand` and `app` precisely so a "forget me" reaches all of them.
    public int ForgetActor(string brand, string actor, string app)
    {
        lock (_lock)
        {
            var keys = new HashSet<string>(StringComparer.Ordinal);
            void Take(string identityKey)
            {
                var p = identityKey.Split(':');     // brand:p:actor:app
                // Only keys with exactly four colon-separated parts can match. Keys with more or
                // fewer parts are never forgotten here.
                if (p.Length == 4 && p[0] == brand && p[2] == actor && p[3] == app) keys.Add(identityKey);
            }
            if (_doc["optIn"] is JsonObject opt) foreach (var kv in opt) Take(kv.Key);
            if (_doc["synced"] is JsonObject syn) foreach (var kv in syn) Take(kv.Key);
            if (_doc["pending"] is JsonArray pend)
                foreach (var n in pend)
                    if (n is JsonObject o && Str(o, "identityKey") is { } ik) Take(ik);
            if (_doc["device"] is JsonObject dev)
                foreach (var kv in dev)
                    if (kv.Key.StartsWith("uiprefs:v1:", StringComparison.Ordinal))
                    {
                        // cache key = uiprefs:v1:<identity key>:<last segment> — strip both ends.
                        var cut = kv.Key.LastIndexOf(':');
                        // The check `cut > prefix length` keeps the slice non-empty. For example,
                        // "uiprefs:v1:b:p:a:x:n" yields "b:p:a:x".
                        if (cut > "uiprefs:v1:".Length) Take(kv.Key["uiprefs:v1:".Length..cut]);
                    }
            // Keys are gathered first and removed afterwards, because removing from the objects
            // while enumerating them would throw. `lock` is re-entrant, so ForgetPerson can take
            // `_lock` again here.
            foreach (var k in keys) ForgetPerson(k);
            // This is the number of distinct identity keys found, not the number of rows removed.
            return keys.Count;
        }
    }

    /// <summary>
    /// The trailing ":" stops the identity "b:p:a:x" from matching a cache key for "b:p:a:xy".
    /// </summary>
    static bool SameIdentity(string cacheKey, string identityKey) =>
        cacheKey.StartsWith("uiprefs:v1:" + identityKey + ":", StringComparison.Ordinal);

    // ── io ───────────────────────────────────────────────────────────────────

    static JsonObject Load(string path)
    {
        try
        {
            // A missing file gives a fresh document without writing one. The first Save creates
            // the file.
            if (!File.Exists(path)) return new JsonObject { ["schema"] = StoreSchema };
            // A file that parses as valid JSON but not as an object, such as null, an array or a
            // number, also goes to the corrupt path.
            if (JsonNode.Parse(File.ReadAllText(path)) is JsonObject o) return o;
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
        }
        // This app's own store: a corrupt FILE must reset, never crash — but park the
        // bad bytes separately first instead of silently losing a person's
        // controls. Manual recovery only.
        try { File.Copy(path, path + ".corrupt", overwrite: true); }
        catch (Exception ce) when (ce is IOException or UnauthorizedAccessException) { /* best effort */ }
        return new JsonObject { ["schema"] = StoreSchema };
    }

    void Save()
    {
        // The schema is rewritten on every save, so a loaded file always ends up tagged v1.
        _doc["schema"] = StoreSchema;
        var dir = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        var tmp = _path + ".tmp";
        // A leftover .tmp from an interrupted save is simply overwritten here.
        File.WriteAllText(tmp, _doc.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        // The move replaces the target, so readers see either the old file or the new one, never a
        // partial write.
        File.Move(tmp, _path, overwrite: true);
        Writes++;
    }

    static string? Str(JsonObject o, string k) => o[k] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
}
