using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Business.ShiftTasks;

/// <summary>
/// Снимок доски, который пережил перезапуск: payload-строка плюс момент, когда её сохранили.
/// </summary>
public sealed record ShiftBoardSnapshot(string Raw, DateTimeOffset SavedAt);

/// <summary>
/// Кеш смен на диске — чтобы нестабильная сеть не гасила экран целиком.
/// Настройки лежат в одном документе, доски — по одному файлу на заведение.
/// </summary>
/// <param name="dir">Папка кеша: <c>prefs.json</c> и вложенная <c>boards</c>.</param>
public sealed class FileShiftTasksStore(string dir) : IShiftTasksStore
{
    /// <summary>
    /// Prefs live in one JSON document at the cache root; boards go under a separate "boards"
    /// subfolder.
    /// </summary>
    private string PrefsPath => Path.Combine(dir, "prefs.json");

    /// <summary>
    /// One lock serialises reads and writes of both prefs and boards, so a read never sees a
    /// half-applied read-modify-write.
    /// </summary>
    private readonly Lock _lock = new();

    public string? View
    {
        get => Str(ReadPrefs()["view"]);
        set => WritePrefs(o => o["view"] = value);
    }

    public string? LocationId(string owner)
    {
        // A missing or non-object "locations" entry means no location has been chosen for any
        // owner yet.
        if (ReadPrefs()["locations"] is not JsonObject m) return null;
        return Str(m[owner]);
    }

    public void SetLocationId(string owner, string? locationId) => WritePrefs(o =>
    {
        // Creates the per-owner map on first use; a corrupt non-object value is replaced rather
        // than kept.
        if (o["locations"] is not JsonObject m) { m = new JsonObject(); o["locations"] = m; }
        m[owner] = locationId;
    });

    public ShiftBoardSnapshot? LoadBoard(string owner, string locationId)
    {
        var o = ReadJson(BoardPath(owner, locationId));
        var raw = Str(o["raw"]);
        if (raw is null) return null;
        // An unparseable or missing timestamp becomes MinValue, so the snapshot still loads but
        // reads as the oldest possible.
        var at = DateTimeOffset.TryParse(Str(o["savedAt"]), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var t)
            ? t
            : DateTimeOffset.MinValue;
        return new ShiftBoardSnapshot(raw, at);
    }

    public void SaveBoard(string owner, string locationId, ShiftBoardSnapshot snapshot) => WriteJson(BoardPath(owner, locationId), new JsonObject
    {
        ["savedAt"] = snapshot.SavedAt.ToString("O", CultureInfo.InvariantCulture),
        ["raw"] = snapshot.Raw,
    });

    private string BoardPath(string owner, string locationId) =>
        Path.Combine(dir, "boards", Safe(owner), Safe(locationId) + ".json");

    // идентификаторы в файловую систему — percent-encode по UTF-8
    internal static string Safe(string id)
    {
        // An empty id would give an empty path segment, so it maps to "_" instead.
        if (id.Length == 0) return "_";
        var sb = new StringBuilder(id.Length);
        foreach (var b in Encoding.UTF8.GetBytes(id))
        {
            // Each UTF-8 byte is tested on its own, so any non-ASCII character always ends up
            // percent-encoded; for example "é" becomes "%C3%A9".
            var c = (char)b;
            if (c is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9') or '_' or '-') sb.Append(c);
            else sb.Append('%').Append(b.ToString("X2", CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Empty strings count as absent, so storing "" behaves the same as clearing the value.
    /// </summary>
    private static string? Str(JsonNode? n) =>
        n is JsonValue v && v.TryGetValue(out string? s) && s.Length > 0 ? s : null;

    // tolerant read: a missing/corrupt file is an empty box, not a crash — a cache must never break the flow it backs
    private JsonObject ReadPrefs() => ReadJson(PrefsPath);

    private void WritePrefs(Action<JsonObject> change)
    {
        using (_lock.EnterScope())
        {
            // Reads inside the same lock as the write, so two concurrent setters cannot overwrite
            // each other's keys.
            var o = ReadCore(PrefsPath);
            change(o);
            WriteCore(PrefsPath, o);
        }
    }

    private JsonObject ReadJson(string path)
    {
        using (_lock.EnterScope()) return ReadCore(path);
    }

    private void WriteJson(string path, JsonObject o)
    {
        using (_lock.EnterScope()) WriteCore(path, o);
    }

    private static JsonObject ReadCore(string path)
    {
        try
        {
            // A file whose JSON root is not an object is treated as empty, the same as a missing
            // file.
            return File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject o ? o : new JsonObject();
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            return new JsonObject();
        }
    }

    private static void WriteCore(string path, JsonObject o)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The data is written to a side file and then moved over the target, so a crash
            // mid-write never leaves a truncated cache file.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, o.ToJsonString());
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // a lost cache write is harmless — the next save rewrites it
        }
    }
}
