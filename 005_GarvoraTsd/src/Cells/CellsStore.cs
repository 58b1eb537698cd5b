using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Garvora.Tsd.Cells;

/// <summary>The cells store (spec TSD-D-15/16). Wire shape byte-for-byte <c>{ "v": 1, "sessions": { &lt;id&gt;: &lt;session object&gt; } }</c> at <c>&lt;data&gt;/tsd/cells/&lt;hash&gt;.json</c>; cell lines are APPEND-ONLY — never a read-modify-change
/// of a received line (the guardrail). Persisted only on mutation, keyed by identity.</summary>
public sealed class CellsStore
{
    /// <summary>Sessions beyond this count are pruned from the persisted file (spec TSD-D-17).</summary>
    public const int KeepSessions = 100;

    /// <summary>
    /// Keyed by the full file path with ordinal comparison, so two identities that hash alike share
    /// one store and one mutex; every access goes through lock (Stores).
    /// </summary>
    private static readonly Dictionary<string, CellsStore> Stores = new(StringComparer.Ordinal);

    private readonly SemaphoreSlim _mutex = new(1, 1);
    private string? _file;
    /// <summary>
    /// Swapped whole, never mutated in place, so await-free readers always see a complete snapshot;
    /// volatile publishes the new dictionary to other threads.
    /// </summary>
    private volatile IReadOnlyDictionary<string, CellSessionMeta> _sessions
        = new Dictionary<string, CellSessionMeta>();
    private bool _loaded;

    public CellsStore(string? file)
    {
        _file = file;
        // With no file there is nothing to read, and Persist also returns early, so such an
        // instance lives in memory only.
        _loaded = file == null;   // an inert instance has nothing to load
    }

    /// <summary>Sessions by id. Read this await-free anywhere (resolver / projector) only after <see cref="LoadAsync"/> ran this activation.</summary>
    public IReadOnlyDictionary<string, CellSessionMeta> Sessions => _sessions;

    /// <summary>Fired after a mutation reaches <see cref="_sessions"/> — the host's cells screen re-resolves immediately (spec TSD-D-25). Before/without a view it is inert.</summary>
    public event Action? Changed;

    /// <summary>Loads once (the first touch activates the store).</summary>
    public async Task<IReadOnlyDictionary<string, CellSessionMeta>> LoadAsync()
    {
        await _mutex.WaitAsync().ConfigureAwait(false);
        try
        {
            // Runs under the mutex so two first callers cannot both read the file and race on
            // _sessions.
            EnsureLoaded();
            return _sessions;
        }
        finally { _mutex.Release(); }
    }

    /// <summary>One session's meta, or null when the session is unknown (spec TSD-D-17).</summary>
    public async Task<CellSessionMeta?> MetaAsync(string sessionId)
    {
        var snap = await LoadAsync().ConfigureAwait(false);
        return snap.GetValueOrDefault(sessionId);
    }

    /// <summary>
    /// Kind-agnostic pure update (spec TSD-D-16): a missing session gets a fresh shell of the GIVEN kind (the
    /// existing one's kind when present — never re-kinded), NEVER via <c>CreateSession</c> — a cell write must not
    /// emit a SessionStarted event (the phantom-open rule). Persists, then raises <see cref="Changed"/>.
    /// </summary>
    public async Task<CellSessionMeta> UpdateAsync(string sessionId, string kind,
        Func<CellSessionMeta, CellSessionMeta> fn)
    {
        await _mutex.WaitAsync().ConfigureAwait(false);
        CellSessionMeta result;
        try
        {
            EnsureLoaded();
            // Only a missing session takes the given kind; an existing one keeps its own, because
            // fn receives the stored record.
            var cur = _sessions.GetValueOrDefault(sessionId)
                   ?? new CellSessionMeta(sessionId, kind, null, null, null, 0, null, 0);
            result = fn(cur);
            // A fresh copy is built, so a throwing fn leaves _sessions untouched and the mutex is
            // still released by finally.
            var all = new Dictionary<string, CellSessionMeta>(_sessions, StringComparer.Ordinal)
            {
                [sessionId] = result,
            };
            _sessions = all;
            // Persist swallows IO errors, so memory can run ahead of disk until a later write
            // succeeds.
            Persist(all);
        }
        finally { _mutex.Release(); }
        // Raised outside the mutex so a handler that calls back into the store cannot deadlock on
        // the non-reentrant semaphore.
        Changed?.Invoke();
        return result;
    }

    /// <summary>Append one line to a session's tree — the only legal mutation of received content (the guardrail);
    /// a missing session materialises as a shell (spec TSD-D-16/17); refreshes <c>updatedAt</c>.</summary>
    public Task<CellSessionMeta> AddLineAsync(string sessionId, string kind, CellLine line, long nowMs)
        => UpdateAsync(sessionId, kind, m => m with
               {
                   Lines = m.LineList.Append(line).ToArray(),
                   UpdatedAtMs = nowMs,
               });

    private void EnsureLoaded()
    {
        if (_loaded) return;
        // Set before reading so a failed or corrupt read is never retried; the store simply starts
        // empty.
        _loaded = true;
        string? text = null;
        try { if (_file != null && File.Exists(_file)) text = File.ReadAllText(_file); }
        catch (Exception) { /* tolerant */ }
        // spec TSD-D-22: corrupt/unreadable file → starts FRESH (never crashes)
        _sessions = Decode(TsdJson.ParseObject(text));
    }

    private void Persist(IReadOnlyDictionary<string, CellSessionMeta> s)
    {
        if (_file == null) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            // Writing to a side file and then moving it over the target means a crash mid-write
            // leaves the previous file whole.
            var tmp = _file + ".tmp";
            File.WriteAllText(tmp, Encode(s).ToJsonString());
            File.Move(tmp, _file, true);
        }
        catch (Exception) { /* next write retries */ }
    }

    /// <summary>Persisted form (spec TSD-D-22), oldest-beyond-<see cref="KeepSessions"/> dropped by id order.</summary>
    public static JsonObject Encode(IReadOnlyDictionary<string, CellSessionMeta> s)
    {
        var kept = new JsonObject();
        // Ordinal descending id order picks the survivors, e.g. with ids "a".."z" and a limit of
        // 100 nothing drops, while the 101st smallest id goes; this is "newest" only if ids sort
        // by time. Pruning affects the file only, never the in-memory map until the next load.
        foreach (var (id, m) in s.OrderByDescending(e => e.Key, StringComparer.Ordinal).Take(KeepSessions))
            kept[id] = m.ToJson();
        return new JsonObject { ["v"] = 1, ["sessions"] = kept };
    }

    /// <summary>Tolerant decode — empty on unrecognized shape (the caller starts fresh); malformed individual
    /// entries are skipped rather than failing the rest.</summary>
    public static IReadOnlyDictionary<string, CellSessionMeta> Decode(JsonObject? o)
    {
        var map = new Dictionary<string, CellSessionMeta>(StringComparer.Ordinal);
        // A missing or non-object "sessions" yields an empty map; the "v" field is not checked.
        var sessions = TsdJson.Obj(o, "sessions") ?? new JsonObject();
        foreach (var (id, node) in sessions)
        {
            var parsed = CellSessionMeta.Parse(node as JsonObject);
            // Entries Parse rejects are dropped silently and vanish from the file on the next
            // write.
            if (parsed != null) map[id] = parsed;
        }
        return map;
    }

    /// <summary>Process-wide cached store per device store (the consumer surface — one merge mutex per store).</summary>
    public static CellsStore For(string root, string identity)
    {
        // The identity hash names the file, e.g. "a" hashes to 97, so the file is "61.json".
        var file = Path.Combine(root, "tsd", "cells", StableHash(identity) + ".json");
        lock (Stores)
        {
            if (!Stores.TryGetValue(file, out var store))
            {
                Stores[file] = store = new CellsStore(file);
            }
            return store;
        }
    }

    /// <summary>Deterministic 32-bit polynomial (×31) hash of the UTF-16 code units of <paramref name="s"/> (unchecked wrap),
    /// as lowercase hexadecimal. Used to name the store files.</summary>
    public static string StableHash(string s)
    {
        var h = 0;
        foreach (var ch in s)
        {
            // Overflow wraps rather than throwing: "ab" gives 97×31+98 = 3105, hex "c21".
            h = unchecked((h * 31) + ch);
        }
        // The uint cast keeps negative results as positive hex with no sign.
        return ((uint)h).ToString("x", System.Globalization.CultureInfo.InvariantCulture);
    }
}
