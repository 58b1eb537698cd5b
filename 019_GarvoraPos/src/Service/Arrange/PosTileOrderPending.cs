using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Service.Arrange;

/// <summary>
/// The tile order's cold-start replay slot, one entry per LOCATION, kept on disk so a save
/// that could not land is replayed when the app starts again. A re-save overwrites the
/// location's entry. Each entry holds the order list and a retry flag.
/// </summary>
public sealed class PosTileOrderPending
{
    public const string FileName = "tile-order-pending.json";

    public PosTileOrderPending(string path)
    {
        Path = path;
    }

    /// <summary>Absolute path of the pending file (whether or not it exists yet).</summary>
    public string Path { get; }

    /// <summary>
    /// The whole file; absent or unreadable reads as empty.
    /// </summary>
    private JsonObject LoadAll()
    {
        try
        {
            // A missing, corrupt or non-object file reads as empty. The next Put therefore
            // rewrites the file from scratch and loses the unreadable contents.
            return File.Exists(Path) && JsonNode.Parse(File.ReadAllText(Path)) is JsonObject obj
                ? obj
                : new JsonObject();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return new JsonObject();
        }
    }

    /// <summary>One location's queued tile order; null when none is pending for it.</summary>
    public IReadOnlyList<string>? Get(string locationId)
    {
        // If the entry exists but its order is malformed, the result is an empty list, not null.
        return LoadAll()[locationId] is JsonObject entry
            ? PosTileOrder.Read(entry["order"])
            : null;
    }

    /// <summary>Whether the location's pending order carries the retry flag (absent: false).</summary>
    public bool Retry(string locationId)
    {
        return LoadAll()[locationId] is JsonObject entry
            && entry["retry"] is JsonValue v
            && v.GetValueKind() == JsonValueKind.True;
    }

    /// <summary>Queues an order for a location, overwriting any earlier one not yet replayed.</summary>
    public void Put(string locationId, IReadOnlyList<string> order, bool retry)
    {
        var all = LoadAll();
        var array = new JsonArray();
        foreach (var id in order)
        {
            array.Add(id);
        }

        all[locationId] = new JsonObject { ["order"] = array, ["retry"] = retry };
        Write(all);
    }

    /// <summary>Drops a location's entry once its replay landed — every OTHER location's slot is untouched.</summary>
    public void Clear(string locationId)
    {
        var all = LoadAll();
        // The file is only rewritten when the entry was actually present.
        if (all.Remove(locationId))
        {
            Write(all);
        }
    }

    private void Write(JsonObject all)
    {
        try
        {
            var dir = System.IO.Path.GetDirectoryName(Path);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // Writes to a temp file and then moves it over the target, so a reader sees either the
            // old file or the new one, never a partial write.
            var tmp = Path + ".tmp";
            File.WriteAllText(tmp, all.ToJsonString());
            File.Move(tmp, Path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // queueing is best-effort: the slot only buys cold-start replay.
        }
    }
}
