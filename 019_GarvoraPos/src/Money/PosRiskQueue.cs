using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Orders.Data;

namespace Garvora.Pos.Money;

/// <summary>One spooled event: enough to ship it and nothing more.</summary>
/// <param name="Owner">The account the event was queued under; re-sent only under this account.</param>
/// <param name="EventId">File key; never two pending files for one id.</param>
/// <param name="Event">The row body the ingest stores.</param>
/// <param name="QueuedAt">Enqueue stamp (ISO) for diagnostics; not part of the event.</param>
public sealed record PosRiskQueueEntry(string Owner, string EventId, JsonObject Event, string? QueuedAt = null);

/// <summary>
/// Offline spool for risk events that could not be sent, so the action is not left
/// unrecorded.
/// </summary>
/// <remarks>
/// One record is one JSON file in the spool directory: {v, owner, eventId, queuedAt, event}.
/// Replay sends the event with its original eventId, so a re-send is the same event, not a
/// second row.
/// </remarks>
public sealed class PosRiskQueue
{
    string _directory;
    /// <summary>
    /// Serialises file access within this instance only.
    /// </summary>
    readonly Lock _lock = new();
    readonly TimeProvider _time;

    /// <summary>Directory name of the spool under the app data dir.</summary>
    public const string DirName = "pos-risk-queue";

    /// <param name="directory">Spool directory; created lazily on first write. Use CreateDefault for the real app path.</param>
    /// <param name="time">Injectable clock for queuedAt + deterministic tests.</param>
    public PosRiskQueue(string directory, TimeProvider? time = null)
    {
        this._directory = directory;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>The app's spool under the data dir.</summary>
    public static PosRiskQueue CreateDefault(string dataDir, TimeProvider? time = null) =>
        new(Path.Combine(dataDir, DirName), time);

    /// <summary>Where the spool lives.</summary>
    public string Directory => _directory;

    string RejectedDir => Path.Combine(_directory, "rejected");

    /// <summary>
    /// Number of pending records the last Pending() read could not parse.
    /// </summary>
    public int Unreadable { get; private set; }

    /// <summary>
    /// Spool one event under its owner, atomically (exactly one file per id).
    /// </summary>
    public void Enqueue(string owner, JsonObject ev)
    {
        // A missing eventId gives null, and a non-string eventId makes GetValue throw
        // InvalidOperationException.
        var id = ev["eventId"]?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(owner) || string.IsNullOrWhiteSpace(id))
            throw new ArgumentException("owner and eventId required");
        var record = new JsonObject
        {
            ["v"] = 1,
            ["owner"] = owner,
            ["eventId"] = id,
            ["queuedAt"] = PosRiskEvents.IsoInstant(_time.GetUtcNow()),
            ["event"] = ev.DeepClone(),
        };
        // The file is named by the id, so enqueueing the same id again replaces the record rather
        // than adding a second one.
        WriteAtomic(PathOf(_directory, id), record.ToJsonString());
    }

    /// <summary>Spooled events not yet stored, for every owner.</summary>
    public int Count
    {
        get
        {
            // This counts every owner's files, readable or not. The rejected/ subfolder and
            // leftover .tmp files are not matched.
            using (_lock.EnterScope())
                return System.IO.Directory.Exists(_directory)
                    ? System.IO.Directory.EnumerateFiles(_directory, "*.json").Count()
                    : 0;
        }
    }

    /// <summary>
    /// Pending readable entries ordered by event time, then id; a null owner means all owners.
    /// </summary>
    public IReadOnlyList<PosRiskQueueEntry> Pending(string? owner = null)
    {
        using (_lock.EnterScope())
        {
            var found = new List<PosRiskQueueEntry>();
            int unreadable = 0;
            // A missing directory gives an empty list and resets Unreadable to 0.
            if (System.IO.Directory.Exists(_directory))
                foreach (var path in System.IO.Directory.EnumerateFiles(_directory, "*.json"))
                {
                    var entry = Read(path);
                    if (entry is null)
                    {
                        // Counted regardless of owner, since an unreadable file's owner cannot be
                        // known.
                        unreadable++;
                        continue;
                    }
                    if (owner is not null && !string.Equals(entry.Owner, owner, StringComparison.Ordinal))
                        continue;
                    found.Add(entry);
                }
            Unreadable = unreadable;
            // The id breaks ties on "at", so the order is stable between passes.
            return found.OrderBy(e => e.Event["at"]?.ToString() ?? "", StringComparer.Ordinal)
                .ThenBy(e => e.EventId, StringComparer.Ordinal).ToArray();
        }
    }

    /// <summary>Drop one event the server stored; a missing file is fine.</summary>
    public void Remove(string eventId)
    {
        using (_lock.EnterScope())
        {
            var path = PathOf(_directory, eventId);
            // A missing file is not an error, so removing twice is harmless.
            if (File.Exists(path))
                File.Delete(path);
        }
    }

    /// <summary>
    /// The server refused this event: move it to rejected/, out of the drain, so it cannot
    /// block later events; moved, never deleted, so the bytes stay for inspection.
    /// </summary>
    public void Reject(string eventId)
    {
        using (_lock.EnterScope())
        {
            var path = PathOf(_directory, eventId);
            if (!File.Exists(path))
                return;
            System.IO.Directory.CreateDirectory(RejectedDir);
            // overwrite replaces an earlier rejected file of the same id.
            File.Move(path, PathOf(RejectedDir, eventId), overwrite: true);
        }
    }

    static PosRiskQueueEntry? Read(string path)
    {
        try
        {
            var root = JsonNode.Parse(File.ReadAllText(path, Encoding.UTF8)) as JsonObject;
            if (root is null)
                return null;
            var ev = root["event"] as JsonObject;
            if (ev is null)
                return null;
            // eventId from the event, else from the record; without owner or id the entry is skipped
            var owner = Str(root["owner"]);
            // The event's own id wins, because that is the id the server sees.
            var id = Str(ev["eventId"]) ?? Str(root["eventId"]);
            if (string.IsNullOrWhiteSpace(owner) || string.IsNullOrWhiteSpace(id))
                return null;
            // The clone detaches the event from the parsed root, so callers can attach it
            // elsewhere.
            return new PosRiskQueueEntry(owner, id, (JsonObject)ev.DeepClone(), Str(root["queuedAt"]));
        }
        // an unreadable (mid-write or corrupted) file is skipped rather than aborting the whole Pending() read
        catch (Exception ex) when (ex is JsonException or IOException or InvalidOperationException
                                   or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// A non-string value, such as a number, yields null instead of throwing.
    /// </summary>
    static string? Str(JsonNode? n) => n as JsonValue is { } v && v.TryGetValue<string>(out var s) ? s : null;

    void WriteAtomic(string path, string text)
    {
        string tmp = path + ".tmp";
        byte[] bytes = new UTF8Encoding(false).GetBytes(text); // no BOM

        using (_lock.EnterScope())
        {
            // This creates the spool lazily on first write.
            System.IO.Directory.CreateDirectory(_directory);
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 4096,
                       FileOptions.WriteThrough))
            {
                fs.Write(bytes);
                // The bytes reach the disk before the rename, so the renamed file is never
                // partial.
                fs.Flush(flushToDisk: true);
            }

            // The rename means readers see either the old file or the complete new one. A crash
            // mid-write leaves only the .tmp, which *.json never matches.
            File.Move(tmp, path, overwrite: true);
        }
    }

    static string PathOf(string dir, string id)
    {
        // Any character other than an ASCII letter, digit, '-' or '_' becomes '_', keeping the
        // file inside the directory. "a.b" and "a/b" both map to "a_b.json".
        var safe = new string(id.Select(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_' ? c : '_')
            .ToArray());
        return Path.Combine(dir, safe + ".json");
    }
}
