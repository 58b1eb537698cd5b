using System.Text.RegularExpressions;
using Garvora.Core.Storage;
using Garvora.Pos.Design.Session;
using Garvora.Pos.Print;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Pos.Design.Model;
using static Garvora.Pos.Design.Model.PosDesignJson;

namespace Garvora.Pos.Design.Write;

/// <summary>
/// Saves the POS settings drafts into one location's settings file and sends the tablet the matching frame. One draft per save: conflict, discard, NoFile and a write that cannot say what it wrote all stop the save.
/// 
/// The write is a read, a reworked tree and a put, so two could both write from the same read and the loser's save vanish quietly. Where the store hands out the object's version, the put is conditional on it, and a lost race re-reads and tries again.
/// </summary>
public sealed class PosDesignWriter(IS3Storing storage, Func<string> bucket, Func<string, CancellationToken, Task<bool>>? sendFrame = null, string? origin = null, Action<string, string>? noteApplied = null, PosDesignHistoryWriter? history = null, Func<DateTimeOffset>? now = null)
{
    public const int CasAttempts = 4;

    static readonly HashSet<string> NotSections = new(StringComparer.Ordinal)
    { "version", "updatedAt", "locationId" };

    static readonly Regex SectionName = new("^[A-Za-z][A-Za-z0-9_.-]{0,63}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Keeps non-ASCII characters unescaped when the whole object is rewritten.
    /// </summary>
    static readonly JsonSerializerOptions Out = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// Defaults to "pc-" plus six hex characters, for example "pc-3f9a1c". Every frame carries it
    /// as data.origin.
    /// </summary>
    public string Origin { get; } = origin ?? "pc-" + Guid.NewGuid().ToString("N")[..6];

    readonly Func<DateTimeOffset> _now = now ?? (() => DateTimeOffset.UtcNow);

    public Task<PosDesignWrite> SaveAsync(string key, string locationId, PosDesignSaveRequest request, PosDesignContext context, PosDesignActor? actor = null, CancellationToken ct = default) =>
        WriteAsync(key, locationId, file => PosDesignSave.Save(file, request, context), actor, ct);

    /// <summary>
    /// Clear / reset, for one section.
    /// </summary>
    public Task<PosDesignWrite> ProfileActionAsync(string key, string locationId, string kind, string? arg, PosDesignContext context, PosDesignActor? actor = null, CancellationToken ct = default) =>
        WriteAsync(key, locationId, file => PosDesignSave.ProfileAction(file, kind, arg, context), actor, ct);

    async Task<PosDesignWrite> WriteAsync(string key, string locationId, Func<JsonObject, PosDesignSaveResult> apply, PosDesignActor? actor, CancellationToken ct)
    {
        // A frozen gate stops the write before any read.
        if (PosWriteGate.Current.Refuses(PosWritePoint.SettingsFile, "WriteAsync"))
            return new PosDesignWrite(PosDesignSaveKind.Frozen);
        // Resolved once, so every retry reads and writes the same bucket.
        var b = bucket();
        for (var attempt = 0; attempt < CasAttempts; attempt++)
        {
            string read;
            string? etag;
            try
            {
                if (storage is IS3ConditionalStoring cas)
                    (read, etag) = await cas.DownloadTextWithEtagAsync(b, key, ct).ConfigureAwait(false);
                else
                {
                    read = await storage.DownloadTextAsync(b, key, ct).ConfigureAwait(false);
                    etag = null;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                var dk = StorageReadFailures.Classify(ex) switch
                {
                    StorageReadFailure.NotFound => PosDesignSaveKind.NoFile,
                    StorageReadFailure.Denied => PosDesignSaveKind.Denied,
                    _ => PosDesignSaveKind.Offline
                };
                return new PosDesignWrite(dk);
            }
            JsonObject? root;
            // Input that parses to an array or to a scalar also ends as Failed.
            try { root = JsonNode.Parse(read) as JsonObject; }
            catch (JsonException) { root = null; }
            if (root is null)
                return new PosDesignWrite(PosDesignSaveKind.Failed);

            var res = apply(root);
            switch (res.Status)
            {
                case "noFile":
                    return new PosDesignWrite(PosDesignSaveKind.NoFile);
                case "conflict":
                    return new PosDesignWrite(PosDesignSaveKind.Conflict, Reason: res.Reason, CloudRev: res.CloudRev);
                case "discard":
                    return new PosDesignWrite(PosDesignSaveKind.Discarded);
                case "ok":
                    break;
                default:
                    return new PosDesignWrite(PosDesignSaveKind.Rejected, Code: res.Code, Op: res.Op);
            }

            var next = res.File!;
            // The tablet frame and the result both carry this rev. It is empty when Str gives
            // null.
            var rev = Str(next["updatedAt"]) ?? "";
            var sections = Sections(root, next);
            var nextText = Patch(read, root, next);
            try { await PutAsync(b, key, nextText, etag, ct).ConfigureAwait(false); }
            catch (S3PreconditionFailedException) { continue; }
            catch (PosWriteFrozenException)
            {
                // Frozen after the gate check; a retry would land in the same freeze. Fail the write visibly rather than redialling.
                return new PosDesignWrite(PosDesignSaveKind.Frozen);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                return new PosDesignWrite(StorageReadFailures.Classify(ex) == StorageReadFailure.Denied ? PosDesignSaveKind.Denied : PosDesignSaveKind.Failed);
            }

            // The file is written: release our own frame first, so a watcher's echo of it cannot sail past the guard before SendFrameAsync marks the rev and read as somebody else's.
            try { noteApplied?.Invoke(locationId, rev); } catch (Exception) { }

            // An OperationCanceledException from sendFrame is not caught, so it escapes here after
            // the file is already written, and the history append below is then skipped.
            await SendFrameAsync(locationId, rev, sections, ct).ConfigureAwait(false);

            // After the put: a history written before it could record an edit that never landed.
            var historyOk = false;
            if (history is not null)
            {
                var entries = PosDesignHistoryWriter.EntriesFor(root, next, actor, IsoTime(_now().ToUnixTimeMilliseconds()));
                // No entries means nothing to append, which counts as success. With no history
                // writer, historyOk stays false.
                historyOk = entries.Count == 0;
                if (!historyOk)
                    historyOk = await history.AppendAsync(PosDesignHistoryWriter.KeyFor(key), entries, ct).ConfigureAwait(false);
            }
            return new PosDesignWrite(PosDesignSaveKind.Saved, Rev: rev, WorkspaceId: res.WorkspaceId ?? ChangedWorkspace(root, next), Sections: sections, Text: nextText, History: historyOk);
        }
        // Reached only when every one of the CasAttempts puts lost the version check; the caller
        // then gets Failed.
        return new PosDesignWrite(PosDesignSaveKind.Failed);
    }

    async Task PutAsync(string b, string key, string text, string? etag, CancellationToken ct)
    {
        // The last thing in the save, after the re-read the version check needed: a fence that fired earlier would re-read a file nobody will ever write.
        PosWriteGate.Current.Ensure(PosWritePoint.SettingsFile, "PutAsync");
        // Without an etag the upload is unconditional, so a racing writer's save can be
        // overwritten.
        if (storage is IS3ConditionalStoring cas && !string.IsNullOrEmpty(etag))
            await cas.UploadTextConditionalAsync(b, key, text, etag!, ct).ConfigureAwait(false);
        else
            await storage.UploadTextAsync(b, key, text, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Only the top-level keys that were added or changed are re-written as text, so saving one bundle leaves the bytes of the rest as they were. A removed key can move the others' comma, so any removal falls back to the whole-object write, as does a splice that cannot be made.
    /// </summary>
    internal static string Patch(string text, JsonObject prev, JsonObject next)
    {
        if (prev.Any(kv => !next.ContainsKey(kv.Key))) return next.ToJsonString(Out);
        var changed = new List<KeyValuePair<string, JsonNode?>>();
        foreach (var (key, node) in next)
            if (!prev.ContainsKey(key) || !JsonNode.DeepEquals(prev[key], node))
                changed.Add(new KeyValuePair<string, JsonNode?>(key, node?.DeepClone()));
        return PosPrintDocsText.Splice(text, changed) ?? next.ToJsonString(Out);
    }

    /// <summary>
    /// Top-level keys added, changed or removed between prev and next, bar the bookkeeping keys and any not shaped like a section name, capped at 32.
    /// </summary>
    public static IReadOnlyList<string> Sections(JsonObject prev, JsonObject next)
    {
        var set = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var (key, node) in next)
            if (!prev.ContainsKey(key) || !JsonNode.DeepEquals(prev[key], node))
                set.Add(key);
        foreach (var (key, _) in prev)
            if (!next.ContainsKey(key))
                set.Add(key);
        // The set is ordinal-sorted, so the cap of 32 keeps the first 32 names in that order. The
        // pattern allows a letter plus up to 63 more characters, 64 in all.
        return set.Where(k => !NotSections.Contains(k) && SectionName.IsMatch(k)).Take(32).ToList();
    }

    /// <summary>
    /// The first workspace whose entry is new or changed, or null.
    /// </summary>
    static string? ChangedWorkspace(JsonObject prev, JsonObject next)
    {
        if (next["workspaces"] is not JsonObject ws) return null;
        var p = prev["workspaces"] as JsonObject;
        foreach (var (wid, wn) in ws)
        {
            var pn = p?[wid];
            // A missing prev "workspaces" object, a missing entry and a JSON null entry all count
            // as new.
            if (pn is null || !JsonNode.DeepEquals(pn, wn))
                return wid;
        }
        return null;
    }

    public string Frame(string locationId, string rev, IReadOnlyList<string> sections) => new JsonObject
    {
        ["action"] = "pos.settings.changed",
        ["locationId"] = locationId,
        ["data"] = new JsonObject
        {
            ["file"] = "pos-settings",
            ["rev"] = rev,
            ["sections"] = PosDesignJson.Array(sections),
            ["by"] = "pos",
            ["at"] = _now().ToUnixTimeMilliseconds(),
            ["origin"] = Origin
        }
    }.ToJsonString();

    async Task SendFrameAsync(string locationId, string rev, IReadOnlyList<string> sections, CancellationToken ct)
    {
        if (sendFrame is null) return;
        try { await sendFrame(Frame(locationId, rev, sections), ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException) { /* this session's WS is down; the file is saved and the tablet reloads on reconnect */ }
    }
}
