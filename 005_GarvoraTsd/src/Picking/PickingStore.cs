using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Garvora.Tsd.Cells;

namespace Garvora.Tsd.Picking;

/// Loads, mutates and atomically persists the picking state. Mutations are serialised — one file, one device. `null` file ⇒ memory only.
public sealed class PickingStore
{
  /// docs keep the highest ids in ordinal order, rejections the most recent entries.
  public const int KeepDocs = 50;

  /// <summary>
  /// Rejections beyond this are dropped oldest-first on save, so a device with 250 keeps entries
  /// 51..250.
  /// </summary>
  public const int KeepRejections = 200;

  private readonly SemaphoreSlim _mutex = new(1, 1);
  private volatile PickingStoreState _state = new();
  private readonly string? _file;
  private bool _loaded;

  /// Not for normal use; `For` hands back the one shared store per file.
  public PickingStore(string? file)
  {
    _file = file;
    // With no file there is nothing to read, so the state counts as loaded from the start.
    _loaded = file is null;
  }

  public PickingStoreState State => _state;
  public event Action<PickingStoreState>? Changed;

  /// The current state; reads the file first if nothing is loaded yet, defaults on any failure.
  public async Task<PickingStoreState> LoadAsync()
  {
    await _mutex.WaitAsync().ConfigureAwait(false);
    try { EnsureLoaded(); return _state; } finally { _mutex.Release(); }
  }

  /// THE place a picking key, a listing, or an outbox item is written from. A store with no file keeps working — the state lives for the session only.
  public async Task<PickingStoreState> UpdateAsync(Func<PickingStoreState, PickingStoreState> fn)
  {
    PickingStoreState next;

    await _mutex.WaitAsync().ConfigureAwait(false);
    // The new state is published before the write, so a failing write still leaves memory updated
    // and the exception reaches the caller.
    try { EnsureLoaded(); next = fn(_state); _state = next; Persist(next); } finally { _mutex.Release(); }

    // Raised after the mutex is released, so a handler can call back into the store without
    // deadlocking.
    Changed?.Invoke(next);

    return next;
  }

  private void EnsureLoaded()
  {
    if (_loaded) { return; }

    // Set before reading, so an unreadable or corrupt file is tried once and the defaults stand
    // for the rest of the process.
    _loaded = true;
    var text = (string?)null;

    try { if (_file is not null && File.Exists(_file)) { text = File.ReadAllText(_file); } }
    catch (Exception) { /* degrade to EMPTY */ }

    _state = Decode(TsdJson.ParseObject(text));
  }

  private void Persist(PickingStoreState s)
  {
    if (_file is null) { return; }

    // Only the first save has to create the folder; this returns normally when it already exists.
    Directory.CreateDirectory(Path.GetDirectoryName(_file)!);

    var tmp = _file + ".tmp";

    // Writing to a side file and moving it over keeps a crash mid-write from leaving a
    // half-written store.
    File.WriteAllText(tmp, Encode(s).ToJsonString());
    File.Move(tmp, _file, overwrite: true);
  }

  //- Named storage pattern: {"v":1,"lists":{key:{json,atMs}},"docs":{id:{json,atMs}},"outbox":[...],"rejections":[...]}.

  private static JsonObject Cached(PickCached c) =>
    new() { ["json"] = c.Json, ["atMs"] = c.AtMs };

  private static PickCached? CachedOf(JsonObject? o)
  {
    var json = TsdJson.Str(o, "json");

    // A missing atMs reads as 0 rather than dropping the entry; a missing json drops it.
    return json is null ? null : new(json, TsdJson.Long(o!, "atMs") ?? 0L);
  }

  public static JsonObject Encode(PickingStoreState s)
  {
    var lists = new JsonObject();

    foreach (var (key, c) in s.Lists) { lists[key] = Cached(c); }

    /// only KeepDocs docs, highest ids first.
    var docs = new JsonObject();

    // Ordinal descending, so "9" sorts above "10"; ids of unequal length are not ordered by
    // number.
    foreach (var (id, c) in s.Docs.OrderByDescending(static e => e.Key, StringComparer.Ordinal).Take(KeepDocs))
    { docs[id] = Cached(c); }

    return new()
    {
      ["v"] = 1,
      ["lists"] = lists,
      ["docs"] = docs,
      ["outbox"] = new JsonArray(s.Outbox.Select(static i => (JsonNode)i.ToJson()).ToArray()),

      /// the ARRAY preserves the list order; only the last KeepRejections are kept.
      ["rejections"] = new JsonArray(s.Rejections.TakeLast(KeepRejections).Select(static r => (JsonNode)r.ToJson()).ToArray()),
    };
  }

  public static PickingStoreState Decode(JsonObject? o)
  {
    if (o is null) { return new(); }

    var lists = new Dictionary<string, PickCached>(StringComparer.Ordinal);

    // A missing or non-object section decodes as empty; entries that fail to parse are skipped,
    // not fatal.
    foreach (var (key, node) in TsdJson.Obj(o, "lists") ?? [])
    {
      if (CachedOf(node as JsonObject) is { } c) { lists[key] = c; }
    }

    var docs = new Dictionary<string, PickCached>(StringComparer.Ordinal);

    foreach (var (id, node) in TsdJson.Obj(o, "docs") ?? [])
    {
      if (CachedOf(node as JsonObject) is { } c) { docs[id] = c; }
    }

    return new()
    {
      Lists = lists,
      Docs = docs,
      Outbox = (TsdJson.Arr(o, "outbox") ?? []).Select(static n => PickOutItem.Parse(n as JsonObject)).OfType<PickOutItem>().ToList(),
      Rejections = (TsdJson.Arr(o, "rejections") ?? []).Select(static n => PickRejection.Parse(n as JsonObject)).OfType<PickRejection>().ToList(),
    };
  }

  /// One instance per picking file per process.
  private static readonly Dictionary<string, PickingStore> Stores = new(StringComparer.Ordinal);

  /// {root}/tsd/picking/{identity-hash}.json — one file per connection identity.
  public static PickingStore For(string root, string identity)
  {
    var file = Path.Combine(root, "tsd", "picking", CellsStore.StableHash(identity) + ".json");

    // Keyed by the full path, so two identities sharing a hash share one store and its mutex.
    lock (Stores) { if (!Stores.TryGetValue(file, out var store)) { Stores[file] = store = new(file); } return store; }
  }
}
