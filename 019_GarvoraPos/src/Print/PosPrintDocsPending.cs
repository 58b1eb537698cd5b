using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Print;

/// <summary>Offline edits to a venue's shared print documents; flushed when the write is next certain.</summary>
public sealed class PosPrintDocsPending
{
    /// <summary>The file name; created on the first queued edit.</summary>
    public const string FileName = "print-docs-pending.json";

    /// <summary>Edits kept per venue; the oldest are dropped past it.</summary>
    public const int MaxEdits = 200;

    /// <summary>
    /// One lock per instance; it orders readers and writers of this object only, not other
    /// instances over the same path.
    /// </summary>
    private readonly object _gate;

    /// <summary>Creates the queue over a path the caller resolves.</summary>
    public PosPrintDocsPending(string path)
    {
        _gate = new object();
        Path = path;
    }

    /// <summary>Where the queue is kept.</summary>
    public string Path { get; }

    /// <summary>The whole queue, all venues; starts empty on a missing or unreadable file.</summary>
    private JsonObject LoadAll()
    {
        try
        {
            if (File.Exists(Path))
            {
                // A root that parses but is not an object also starts empty, and the next write
                // replaces it.
                return JsonNode.Parse(File.ReadAllText(Path)) as JsonObject ?? new JsonObject();
            }
        }
        // A corrupt queue shell rewrites rather than bricking print.
        catch (Exception x) when (x is JsonException or IOException or UnauthorizedAccessException)
        {
        }

        return new JsonObject();
    }

    /// <summary>Writes the queue atomically so a kill mid-write leaves the old one.</summary>
    private void Write(JsonObject all)
    {
        try
        {
            var dir = System.IO.Path.GetDirectoryName(Path);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var temp = Path + ".tmp";
            File.WriteAllText(temp, all.ToJsonString());
            File.Move(temp, Path, true);
        }
        // Directory or file access failing leaves the queue uncreated.
        catch (Exception x) when (x is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>The venue's queued edits, oldest first.</summary>
    public IReadOnlyList<PrintDocsEdit> Get(string locationId)
    {
        lock (_gate)
        {
            // Entries for which PrintDocsEdit.Of gives null are left out, so the list can be
            // shorter than the stored array.
            return LoadAll()[locationId] is not JsonObject entry
                || entry["edits"] is not JsonArray edits
                    ? Array.Empty<PrintDocsEdit>()
                    : [.. edits.Select(PrintDocsEdit.Of).OfType<PrintDocsEdit>()];
        }
    }

    /// <summary>Every venue holding edits.</summary>
    public IReadOnlyList<string> Locations()
    {
        lock (_gate)
        {
            return
            [
                .. LoadAll().Where(kv => kv.Value is JsonObject e
                    && e["edits"] is JsonArray a && a.Count > 0).Select(kv => kv.Key),
            ];
        }
    }

    /// <summary>The last save result the dialog shows; absent until a save ran.</summary>
    public PrintDocsSaveKind? Last(string locationId)
    {
        lock (_gate)
        {
            return LoadAll()[locationId] is JsonObject entry
                && PosPrintDocs.StrOf(entry["last"]) is string last
                && Enum.TryParse(last, out PrintDocsSaveKind kind)
                    ? kind
                    : null;
        }
    }

    /// <summary>Queues one edit; the oldest are dropped past the cap.</summary>
    public void Add(string locationId, PrintDocsEdit edit)
    {
        lock (_gate)
        {
            var all = LoadAll();
            var entry = all[locationId] as JsonObject ?? new JsonObject();
            // A node can have only one parent, so the stored array is cloned before it moves under
            // the new entry.
            var edits = entry["edits"] is JsonArray e ? (JsonArray)e.DeepClone() : new JsonArray();
            edits.Add(edit.ToJson());
            // With 200 stored, the 201st edit pushes the oldest out, leaving 200.
            while (edits.Count > MaxEdits)
            {
                edits.RemoveAt(0);
            }

            var rewritten = new JsonObject { ["edits"] = edits };
            if (entry["last"] is JsonNode last)
            {
                rewritten["last"] = last.DeepClone();
            }

            all[locationId] = rewritten;
            Write(all);
        }
    }

    /// <summary>Removes the first count edits, the ones just flushed.</summary>
    public void Drop(string locationId, int count)
    {
        lock (_gate)
        {
            var all = LoadAll();
            if (all[locationId] is not JsonObject entry || entry["edits"] is not JsonArray edits)
            {
                return;
            }

            // Nodes are cloned under the same one-parent rule; a count past the length leaves
            // nothing, and the venue is removed.
            var rest = new JsonArray([.. edits.Skip(count).Select(n => n?.DeepClone())]);
            if (rest.Count == 0)
            {
                all.Remove(locationId);
            }
            else
            {
                // The rewrite leaves out last, so a stored refusal clears once a flush lands, and
                // the remaining edits read as Waiting.
                all[locationId] = new JsonObject { ["edits"] = rest };
            }

            Write(all);
        }
    }

    /// <summary>Drops a venue's queued edits.</summary>
    public void Clear(string locationId)
    {
        lock (_gate)
        {
            var all = LoadAll();
            if (!all.ContainsKey(locationId))
            {
                return;
            }

            all.Remove(locationId);
            Write(all);
        }
    }

    /// <summary>Records the dialog's last result, kept apart from the file's own.</summary>
    public void SetLast(string locationId, PrintDocsSaveKind kind)
    {
        lock (_gate)
        {
            var all = LoadAll();
            // A venue with no queued edits gets no result recorded.
            if (all[locationId] is not JsonObject entry)
            {
                return;
            }

            entry["last"] = kind.ToString();
            Write(all);
        }
    }

    /// <summary>The cloud file with the queued edits applied over it, oldest first; what the POS shows until the flush lands.</summary>
    public JsonObject Overlay(string locationId, JsonObject file)
    {
        var view = file;
        // Get reads the queue under the lock once; the edits are applied outside it.
        foreach (var edit in Get(locationId))
        {
            try
            {
                view = edit.Apply(view);
            }
            // An edit whose target an older one removed is skipped; the next pull rewrites the queue.
            catch (PrintDocsPatchException)
            {
            }
        }

        return view;
    }

    /// <summary>Where the face should say the cloud file stands.</summary>
    public PrintDocsCloudStatus Status(string locationId)
    {
        var edits = Get(locationId);
        // An empty queue reads Clean, whatever last result is stored.
        if (edits.Count == 0)
        {
            return PrintDocsCloudStatus.Clean;
        }

        var last = Last(locationId);
        // No stored result, or any kind but NoFile and Denied, reads as still saving; those two
        // are failures whose reason is the last kind.
        var state = last switch
        {
            PrintDocsSaveKind.NoFile or PrintDocsSaveKind.Denied => PrintDocsCloudState.Failed,
            _ => PrintDocsCloudState.Saving,
        };

        return new PrintDocsCloudStatus(state, edits.Count, last);
    }
}
