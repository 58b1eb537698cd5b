using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Tsd.Marking;

/// <summary>
/// The warehouse-box store, stored where <see cref="Garvora.Sync.SyncStore"/> lives (the device
/// convention) under a handler-scoped file.
/// <para>
/// Capped: at most 5 upds (LRU) and 5000 line→box links (oldest dropped). A cap that drops a
/// link only re-scans one line — it never lies. The caps exist because the device may run
/// unattended for months.
/// </para>
/// </summary>
public sealed class FileMarkingStore : MemoryMarkingStore
{
    public const int MaxUpds = 5;
    private const int MaxLineBoxes = 5000;
    private readonly string _file;
    private readonly List<string> _order = new();

    public FileMarkingStore(string dir, string identity, string warehouseId)
    {
        Directory.CreateDirectory(dir);
        // The file name is the first 24 hex characters of SHA-256 over identity and warehouse, so
        // each pair gets its own file and neither value appears in the name.
        _file = Path.Combine(dir, Hash(identity + "|" + warehouseId) + ".json");
        try
        {
            if (File.Exists(_file)) Load(TsdJson.ParseObject(File.ReadAllText(_file)));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            // An unreadable box costs one rebuild per session kept — never the session.
        }
    }

    public string FilePath => _file;

    private void Load(JsonObject o)
    {
        // Non-string or empty-content values are skipped, so a hand-edited or partial file loads
        // what it can.
        foreach (var (k, v) in TsdJson.Obj(o, "upd") ?? new())
            if (v is JsonValue jv && TsdJson.Content(jv) is { } s) UpdBySession[k] = s;
        foreach (var (k, v) in TsdJson.Obj(o, "box") ?? new())
            if (v is JsonValue jv && TsdJson.Content(jv) is { } s) BoxBySession[k] = s;
        foreach (var (k, v) in TsdJson.Obj(o, "lineBox") ?? new())
            if (v is JsonValue jv && TsdJson.Content(jv) is { } s) BoxByLine.Add(new(k, s));
        foreach (var n in TsdJson.Arr(o, "docs") ?? new())
            if (MarkingParse.Upd(n as JsonObject) is { } d)
            {
                UpdDocs[d.UpdId] = d;
                // Docs are saved oldest first, so load order restores the LRU order.
                _order.Add(d.UpdId);
            }
    }

    public override void PutUpd(UpdDoc doc)
    {
        lock (Gate)
        {
            // Moving an existing id to the end makes it most recent; with a cap of 5, a sixth
            // distinct upd evicts the oldest.
            _order.Remove(doc.UpdId);
            _order.Add(doc.UpdId);
            while (_order.Count > MaxUpds) { UpdDocs.Remove(_order[0]); _order.RemoveAt(0); }
        }
        // Runs after trimming so the save triggered by base.PutUpd already reflects the evicted
        // doc.
        base.PutUpd(doc);
    }

    protected override void Changed()
    {
        var docs = new JsonArray();
        foreach (var id in _order)
            if (UpdDocs.TryGetValue(id, out var d))
                docs.Add(new JsonObject
                {
                    ["updId"] = d.UpdId,
                    ["title"] = d.Title,
                    ["truncated"] = d.Truncated,
                    ["codes"] = new JsonArray(d.Codes.Select(c => (JsonNode?)TsdJson.Obj(
                        ("cis", c.Cis), ("gtin", c.Gtin), ("status", c.Status),
                        ("parent", c.Parent), ("productId", c.ProductId))).ToArray()),
                });
        var lines = new JsonObject();
        // Only the newest 5000 links are written; e.g. with 5003 in memory the first 3 are skipped
        // and are gone after the next load.
        foreach (var kv in BoxByLine.Skip(Math.Max(0, BoxByLine.Count - MaxLineBoxes)))
            lines[kv.Key] = kv.Value;
        var root = new JsonObject
        {
            ["upd"] = Map(UpdBySession),
            ["box"] = Map(BoxBySession),
            ["lineBox"] = lines,
            ["docs"] = docs,
        };
        // Writing a temp file and then moving it over the target means a crash mid-write leaves
        // the previous file intact.
        try { var tmp = _file + ".tmp"; File.WriteAllText(tmp, root.ToJsonString()); File.Move(tmp, _file, true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A full or write-protected device must not take posting down with it.
        }
    }

    private static JsonObject Map(Dictionary<string, string> m)
    {
        var o = new JsonObject();
        foreach (var (k, v) in m) o[k] = v;
        return o;
    }

    private static string Hash(string s) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(s)))[..24];
}
