using System.Text;
using Garvora.Core.Json;

namespace Garvora.Core.Telemetry;

/// <summary>
/// One-file-per-event durable outbox. Disk failures never throw: Put returns -1,
/// Load and LoadState return empty, SaveState does nothing. Each file is an
/// envelope {"v":1,"id","priority","enqueuedAt","event"} with an optional "series",
/// where "event" is the wire event object; it is written to a temp file and moved
/// over the target (File.Move with overwrite), and the file name is the event id.
/// The delivery-state file lives beside the events.
/// </summary>
public sealed class TelemetryOutbox
{
    private const string Ext = ".evt";
    private readonly string _dir;
    private readonly string _statePath;

    public TelemetryOutbox(string root)
    {
        _dir = Path.Combine(root, "outbox");
        _statePath = Path.Combine(root, "outbox", "state.json");
    }

    public string Directory => _dir;

    /// <summary>
    /// Oldest-first recovery: undecodable or misnamed files are deleted, the rest
    /// are sorted by enqueue time, then by id ordinal. Deletes *.tmp leftovers.
    /// </summary>
    public List<TelemetryQueued> Load()
    {
        var result = new List<TelemetryQueued>();
        // A missing directory means nothing was ever stored, so recovery yields an empty list.
        if (!System.IO.Directory.Exists(_dir)) return result;
        foreach (var path in System.IO.Directory.EnumerateFiles(_dir, "*" + Ext))
        {
            try
            {
                // The text is read once, both to decode it and to measure its UTF-8 size for
                // Bytes.
                var bytes = File.ReadAllText(path, Encoding.UTF8);
                var q = Decode(bytes);
                // A file whose name disagrees with its envelope id is deleted, so Delete(id)
                // always targets the one file that holds that event.
                if (q == null || q.Id + Ext != Path.GetFileName(path)) { TryDelete(path); continue; }
                q.Bytes = Encoding.UTF8.GetByteCount(bytes);
                q.OnDisk = true;
                result.Add(q);
            }
            catch (IOException) { /* race or transient fault: skip for this load */ }
            catch (UnauthorizedAccessException) { }
        }
        // Equal enqueue times fall back to ordinal id order, so two loads of the same files give
        // the same order.
        result.Sort((a, b) => a.EnqueuedAt == b.EnqueuedAt
            ? string.CompareOrdinal(a.Id, b.Id)
            : a.EnqueuedAt.CompareTo(b.EnqueuedAt));
        // Temp files are cleared only after the scan; they never match the "*.evt" pattern, so
        // none are read as events.
        foreach (var tmp in SafeFiles("*.tmp")) TryDelete(tmp);
        return result;
    }

    /// <summary>Atomic write (tmp+File.Move(overwrite)). Returns the file byte length, -1 on disk failure.</summary>
    public long Put(TelemetryQueued q)
    {
        var text = Encode(q);
        try
        {
            System.IO.Directory.CreateDirectory(_dir);
            var dest = Path.Combine(_dir, q.Id + Ext);
            // A random suffix per write keeps two concurrent Puts of the same id from sharing one
            // temp file.
            var tmp = dest + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
            File.WriteAllText(tmp, text, new UTF8Encoding(false));
            // Readers see either the old complete file or the new one, never a partial write.
            File.Move(tmp, dest, overwrite: true); // rename-with-overwrite
            // The UTF-8 byte count equals the bytes written, because the encoding emits no BOM.
            return Encoding.UTF8.GetByteCount(text);
        }
        catch (IOException) { return -1; }
        catch (UnauthorizedAccessException) { return -1; }
    }

    public void Delete(string eventId) => TryDelete(Path.Combine(_dir, eventId + Ext));

    public TelemetryDeliveryState LoadState()
    {
        try
        {
            // A missing, unparsable or null state file all yield a fresh default state.
            return File.Exists(_statePath) && GarvoraJson.TryDeserialize<TelemetryDeliveryState>(File.ReadAllText(_statePath), out var s) && s != null
                ? s
                : new TelemetryDeliveryState();
        }
        catch (IOException) { return new TelemetryDeliveryState(); }
        catch (UnauthorizedAccessException) { return new TelemetryDeliveryState(); }
    }

    public void SaveState(TelemetryDeliveryState state)
    {
        try
        {
            System.IO.Directory.CreateDirectory(_dir);
            // Uses the same temp-then-move pattern as Put, so a crash never leaves a truncated
            // state file.
            var tmp = _statePath + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
            File.WriteAllText(tmp, GarvoraJson.Serialize(state), new UTF8Encoding(false));
            File.Move(tmp, _statePath, overwrite: true);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    internal static string Encode(TelemetryQueued q)
    {
        var o = new System.Text.Json.Nodes.JsonObject
        {
            ["v"] = 1,
            ["id"] = q.Id,
            ["priority"] = TelemetryV2.PriorityName(q.Priority),
            ["enqueuedAt"] = q.EnqueuedAt,
            ["event"] = System.Text.Json.Nodes.JsonNode.Parse(GarvoraJson.Serialize(q.Event)),
        };
        // "series" is omitted entirely when absent; Decode treats a missing or incomplete series
        // as null.
        if (q.Series != null) o["series"] = new System.Text.Json.Nodes.JsonObject
        {
            ["id"] = q.Series.SeriesId,
            ["sequence"] = q.Series.Sequence,
            ["cumulative"] = q.Series.Cumulative,
            ["windowStart"] = q.Series.WindowStart,
        };
        return o.ToJsonString();
    }

    internal static TelemetryQueued? Decode(string text)
    {
        try
        {
            if (System.Text.Json.Nodes.JsonNode.Parse(text) is not System.Text.Json.Nodes.JsonObject o) return null;
            // Any other envelope version is rejected, which makes Load delete the file.
            if (TelemetryV2.Int(o["v"]) != 1) return null;
            if (o["event"] is not System.Text.Json.Nodes.JsonObject evObj) return null;
            var ev = GarvoraJson.Deserialize<TelemetryEvent>(evObj.ToJsonString());
            // The envelope id must match the event's own id, so the two can never diverge on disk.
            if (ev.Id != TelemetryV2.Str(o["id"]) || string.IsNullOrEmpty(ev.Id)
                || ev.Id.IndexOfAny(['/', '\\', '.']) >= 0) return null; // the id is a file name: never traverses out of the outbox
            TelemetrySeriesMark? series = null;
            // Series needs id, sequence and cumulative; windowStart defaults to 0 when absent.
            if (o["series"] is System.Text.Json.Nodes.JsonObject s && TelemetryV2.Str(s["id"]) is { } sid
                && TelemetryV2.Int(s["sequence"]) is { } seq && TelemetryV2.Int(s["cumulative"]) is { } cum)
                series = new TelemetrySeriesMark(sid, (int)seq, cum, TelemetryV2.Int(s["windowStart"]) ?? 0);
            return new TelemetryQueued
            {
                Event = ev,
                Priority = TelemetryV2.ParsePriority(TelemetryV2.Str(o["priority"])),
                EnqueuedAt = TelemetryV2.Int(o["enqueuedAt"]) ?? 0,
                Series = series,
            };
        }
        catch (System.Text.Json.JsonException) { return null; }
        catch (InvalidOperationException) { return null; }
        catch (NotSupportedException) { return null; }
    }

    private IEnumerable<string> SafeFiles(string pattern)
    {
        // Only IOException is caught here; Load deletes the results one by one through TryDelete.
        try { return System.IO.Directory.Exists(_dir) ? System.IO.Directory.GetFiles(_dir, pattern) : Array.Empty<string>(); }
        catch (IOException) { return Array.Empty<string>(); }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
