/*
 * Keeps the terminal's EGAIS state (pairing, drafts, remembered marks and the write-off list) in
 * one JSON document. Reads pass the loaded document to a function under a per-instance semaphore.
 * Edits change a deep clone and hand it to Persist. FileEgaisStore overrides Load and Persist to
 * read one file lazily and rewrite it on every edit. OfflineGrantEgaisSource returns a cached
 * token unless a fresh one is requested or a refresh is due, in which case it fetches first.
 */
using System.Text.Json.Nodes;
using Garvora.Core;
using Garvora.Sync;

namespace Garvora.Tsd.Egais;

/// <summary>
/// EGAIS-leg view of the device store: the pairing, drafts, remembered marks and the write-off list.
/// </summary>
public class MemoryEgaisStore : IEgaisStore
{
    /// <summary>
    /// Cap on remembered marks; when exceeded, the keys earliest in insertion order are dropped
    /// first.
    /// </summary>
    public const int MaxMarks = 20000;

    /// <summary>
    /// The current document; Load and Persist overrides may replace it.
    /// </summary>
    protected JsonObject Doc { get; set; } = new();
    /// <summary>
    /// Serializes read-modify-write operations so a concurrent edit cannot lose a draft or a remembered mark.
    /// Per-instance, not cross-instance.
    /// </summary>
    private readonly SemaphoreSlim _mu = new(1, 1);

    protected virtual JsonObject Load() => Doc;
    protected virtual void Persist(JsonObject o) { Doc = o; }

    private async Task<T> ReadAsync<T>(Func<JsonObject, T> f)
    {
        await _mu.WaitAsync().ConfigureAwait(false);
        // f sees the live document rather than a copy, so it must not mutate it; DraftAsync clones
        // what it returns for this reason.
        try { return f(Load()); }
        finally { _mu.Release(); }
    }

    private async Task EditAsync(Action<JsonObject> f)
    {
        await _mu.WaitAsync().ConfigureAwait(false);
        try
        {
            // Because f works on a clone, an exception in f skips Persist and the held document
            // stays unchanged.
            var o = (JsonObject)Load().DeepClone();
            f(o);
            Persist(o);
        }
        finally { _mu.Release(); }
    }

    public Task<EgaisPairing?> PairingAsync() =>
        ReadAsync(d => EgaisPairing.FromJson(TsdJson.Obj(d, "pairing")));

    public Task SavePairingAsync(EgaisPairing? p)
    {
        // Rejected before the lock is taken; a null pairing clears the stored one instead.
        if (p is not null && !p.Verified)
            throw new ArgumentException("EGAIS pairing without a confirmed bridge fingerprint is not stored", nameof(p));
        return EditAsync(m => { if (p is null) m.Remove("pairing"); else m["pairing"] = p.ToJson(); });
    }

    public Task<JsonObject?> DraftAsync(string key) =>
        ReadAsync(d => TsdJson.Obj(TsdJson.Obj(d, "drafts"), key)?.DeepClone() as JsonObject);

    public Task SaveDraftAsync(string key, JsonObject? o) =>
        EditAsync(m =>
        {
            var w = TsdJson.Obj(m, "drafts");
            // The drafts object is created on the first save.
            if (w is null) m["drafts"] = w = new JsonObject();
            if (o is null) w.Remove(key); else w[key] = o.DeepClone();
        });

    public Task<MarkInfo?> MarkInfoAsync(string mark) =>
        ReadAsync(d =>
        {
            var key = EgaisRules.NormalizeMark(mark);
            // Only the lookup key is normalized. Each entry is an array of F2RegId, AlcCode,
            // FullName and Capacity, and any missing or non-value slot reads as an empty string.
            if (TsdJson.Obj(d, "marks")?[key] is not JsonArray a)
                return null;
            static string C(JsonArray x, int i) => i < x.Count && x[i] is JsonValue v ? TsdJson.Content(v) ?? "" : "";
            return new MarkInfo(key, C(a, 0), C(a, 1), C(a, 2), C(a, 3));
        });

    public Task RememberMarksAsync(IReadOnlyList<EgaisWaybill> waybills) =>
        EditAsync(m =>
        {
            var marks = TsdJson.Obj(m, "marks") ?? new JsonObject();
            // Detaches the object from m so it can be attached again at the end, since a JsonNode
            // can have only one parent.
            m.Remove("marks");
            foreach (var w in waybills)
                foreach (var p in w.Positions)
                {
                    // Positions without an F2RegId are not remembered.
                    if (p.F2RegId.Length == 0) continue;
                    foreach (var mark in p.Marks)
                    {
                        // Removing and re-adding moves the key to the end of insertion order, so
                        // the eviction below drops the least recently remembered marks.
                        marks.Remove(mark); // the most recently remembered waybill is at the end
                        marks[mark] = new JsonArray(p.F2RegId, p.AlcCode, p.FullName, p.Capacity);
                    }
                }
            // With 20003 keys, over is 3 and the first three keys in insertion order are removed.
            var over = marks.Count - MaxMarks;
            if (over > 0)
                foreach (var k in marks.Select(kv => kv.Key).Take(over).ToList())
                    marks.Remove(k);
            m["marks"] = marks;
        });

    public Task<IReadOnlyList<WriteoffItem>> WriteoffListAsync() =>
        ReadAsync<IReadOnlyList<WriteoffItem>>(d => (TsdJson.Arr(d, "writeoff") ?? new JsonArray()).OfType<JsonObject>().Select(o => new WriteoffItem(EgaisRules.S(o, "mark"), EgaisRules.S(o, "f2RegId"), EgaisRules.S(o, "alcCode"), EgaisRules.S(o, "name"), TsdJson.Long(o, "openedAt") ?? 0)).Where(i => i.Mark.Length > 0 && i.F2RegId.Length > 0).ToList());

    public Task SaveWriteoffListAsync(IReadOnlyList<WriteoffItem> items) =>
        EditAsync(m =>
        {
            // The whole list is replaced, not merged.
            var a = new JsonArray();
            foreach (var i in items)
                a.Add(new JsonObject { ["mark"] = i.Mark, ["f2RegId"] = i.F2RegId, ["alcCode"] = i.AlcCode, ["name"] = i.Name, ["openedAt"] = i.OpenedAt });
            m["writeoff"] = a;
        });
}

/// <summary>EGAIS store whose document survives TSD restarts, one file per identity.</summary>
public sealed class FileEgaisStore(string dir, string identity) : MemoryEgaisStore
{
    /// <summary>
    /// Hashing the identity gives each identity its own file.
    /// </summary>
    private readonly string _file = Path.Combine(dir, EgaisRules.ShortHash(identity) + ".json");
    private bool _loaded;

    protected override JsonObject Load()
    {
        if (!_loaded)
        {
            try
            {
                // Reads the file once. A missing file, a null parse result or an IOException all
                // give an empty document.
                Doc = File.Exists(_file) ? TsdJson.ParseObject(File.ReadAllText(_file)) ?? new() : new();
            }
            catch (IOException) { Doc = new(); }
            _loaded = true;
        }
        return Doc;
    }

    protected override void Persist(JsonObject o)
    {
        Doc = o; _loaded = true;
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        // The temp file is moved over the target so the target is replaced as a whole.
        var tmp = _file + ".tmp";
        File.WriteAllText(tmp, o.ToJsonString());
        File.Move(tmp, _file, overwrite: true);
    }
}

/// <summary>
/// EGAIS grant source backed by the offline-grant client: hands out the cached token unless a fresh
/// one is asked for or a refresh is due, in which case it fetches grants first.
/// </summary>
public sealed class OfflineGrantEgaisSource(OfflineGrantClient grants, string ownerId, string sub, string surface, Func<string?> locationId) : IEgaisGrantSource
{
    public async Task<string?> GrantAsync(bool fresh)
    {
        if (!fresh)
        {
            var cached = grants.TokenFor(ownerId, sub);
            if (cached is not null && !grants.NeedsRefresh())
                return cached;
        }
        try { await grants.FetchAsync(surface, locationId()).ConfigureAwait(false); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException) { }
        return grants.TokenFor(ownerId, sub);
    }
}
