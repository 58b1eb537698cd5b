/*
 * Keeps the moves state for one identity in memory and in a JSON file, loading it lazily on first
 * access and rewriting the whole file after each change. For hands out one shared instance per
 * file path, so every caller for that file sees the same state and lock. Every change goes through
 * Update: it applies a function to the current state under the lock and persists the result, and
 * Changed is raised only after the lock is released. Encode and Decode are the file format in both
 * directions.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Core.Platform;
using Garvora.Tsd.Lookup;

namespace Garvora.Tsd.Moves;

/// <summary>
/// The per-identity state of the moves flows: warehouses, incoming transfers, return bases, the
/// session metadata and the photo outbox. One JSON file at <c>&lt;data&gt;/tsd/moves/&lt;hash&gt;.json</c>,
/// written whole on every update; a missing or unreadable file starts empty.
/// </summary>
public sealed class MovesStore
{
    /// <summary>
    /// Only the 100 sessions with the greatest ids in ordinal order are written; the rest stay in
    /// memory until the next load drops them.
    /// </summary>
    public const int KeepSessions = 100;

    private static readonly Dictionary<string, MovesStore> Stores = new(StringComparer.Ordinal);

    /// <summary>One shared store per layout and identity.</summary>
    public static MovesStore For(AppDataLayout layout, string identity)
    {
        // The file name is the identity's JavaHash in lowercase hex, so identities with equal
        // hashes share one file and one store.
        var file = Path.Combine(layout.Root, "tsd", "moves",
            CollectStore.JavaHash(identity).ToString("x", CultureInfo.InvariantCulture) + ".json");
        // Locking the static map makes concurrent first calls for the same file get one instance.
        lock (Stores)
            return Stores.TryGetValue(file, out var store) ? store : Stores[file] = new MovesStore(file);
    }

    private readonly object _lock = new();
    private MovesState _state = new();
    private bool _loaded;

    public MovesStore(string? path)
    {
        FilePath = path;
        // A null path counts as already loaded, which gives an in-memory store that never touches
        // disk.
        _loaded = path is null;
    }

    public string? FilePath { get; }

    public MovesState State { get { lock (_lock) { EnsureLoaded(); return _state; } } }

    public MovesState Load() => State;

    public event Action<MovesState>? Changed;

    public MovesState Update(Func<MovesState, MovesState> fn)
    {
        MovesState next;
        lock (_lock)
        {
            EnsureLoaded();
            // fn runs with the lock held; the state it returns replaces the old one and is
            // persisted before Changed fires outside the lock.
            next = fn(_state);
            _state = next;
            Persist(next);
        }
        Changed?.Invoke(next);
        return next;
    }

    public MoveSessionMeta? Meta(string? sessionId)
        => sessionId is null ? null : State.SessionMap.GetValueOrDefault(sessionId);

    public void PutMeta(MoveSessionMeta meta)
        => Update(s => s with { Sessions = With(s.SessionMap, meta.SessionId, meta) });

    /// <summary>Changes a known session's metadata; an unknown session is left alone.</summary>
    public void PatchMeta(string sessionId, Func<MoveSessionMeta, MoveSessionMeta> fn)
        => Update(s => s.SessionMap.GetValueOrDefault(sessionId) is { } m
            ? s with { Sessions = With(s.SessionMap, sessionId, fn(m)) }
            : s);

    /// <summary>
    /// Builds a new ordinal-keyed copy with the key set or replaced, leaving map itself unchanged.
    /// </summary>
    public static IReadOnlyDictionary<string, T> With<T>(IReadOnlyDictionary<string, T> map, string key, T value)
        => new Dictionary<string, T>(map.ToDictionary(), StringComparer.Ordinal) { [key] = value };

    private void EnsureLoaded()
    {
        if (_loaded) return;
        // _loaded is set before the read, so a failed read is not retried and the store starts
        // empty.
        _loaded = true;
        try
        {
            _state = Decode(File.Exists(FilePath) ? TsdJson.ParseObject(File.ReadAllText(FilePath!)) : null);
        }
        catch (Exception)
        {
            _state = new MovesState();
        }
    }

    private void Persist(MovesState s)
    {
        if (FilePath is null) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Writing to a .tmp file and then moving it over the target replaces the file in one
            // step; errors are swallowed, which can leave the file behind the in-memory state.
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, Encode(s).ToJsonString());
            File.Move(tmp, FilePath, overwrite: true);
        }
        catch (Exception)
        {
        }
    }

    public static JsonObject Encode(MovesState s)
    {
        var incoming = new JsonObject();
        foreach (var (wid, list) in s.IncomingMap)
            incoming[wid] = new JsonArray(list.Select(t => (JsonNode)t.ToJson()).ToArray());
        var bases = new JsonObject();
        foreach (var (wid, b) in s.ReturnBasesMap) bases[wid] = b.ToJson();
        var sessions = new JsonObject();
        foreach (var (id, m) in s.SessionMap.OrderByDescending(e => e.Key, StringComparer.Ordinal).Take(KeepSessions))
            sessions[id] = m.ToJson();
        return new JsonObject
        {
            ["v"] = 1,
            ["warehouses"] = new JsonArray(s.WarehouseList.Select(w => (JsonNode)w.ToJson()).ToArray()),
            ["incoming"] = incoming,
            ["returnBases"] = bases,
            ["sessions"] = sessions,
            ["outbox"] = new JsonArray(s.OutboxList.Select(i => (JsonNode)i.ToJson()).ToArray()),
        };
    }

    public static MovesState Decode(JsonObject? o)
    {
        if (o is null) return new MovesState();
        var incoming = new Dictionary<string, IReadOnlyList<IncomingTransfer>>(StringComparer.Ordinal);
        // Missing sections decode as empty, and entries that fail to parse are dropped instead of
        // failing the whole load.
        foreach (var (wid, v) in TsdJson.Obj(o, "incoming") ?? [])
            incoming[wid] = (v as JsonArray ?? []).OfType<JsonObject>().Select(IncomingTransfer.Parse).OfType<IncomingTransfer>().ToList();
        var bases = new Dictionary<string, ReturnBases>(StringComparer.Ordinal);
        foreach (var (wid, v) in TsdJson.Obj(o, "returnBases") ?? [])
            bases[wid] = ReturnBases.Parse(v as JsonObject);
        var sessions = new Dictionary<string, MoveSessionMeta>(StringComparer.Ordinal);
        foreach (var (id, v) in TsdJson.Obj(o, "sessions") ?? [])
            if (v is JsonObject so && MoveSessionMeta.Parse(so) is { } m) sessions[id] = m;
        return new MovesState(
            (TsdJson.Arr(o, "warehouses") ?? []).OfType<JsonObject>().Select(TsdWarehouse.Parse).OfType<TsdWarehouse>().ToList(),
            incoming, bases, sessions,
            (TsdJson.Arr(o, "outbox") ?? []).OfType<JsonObject>().Select(PhotoItem.Parse).OfType<PhotoItem>().ToList());
    }
}
