using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Core.Storage;
using Garvora.Pos.Service.Arrange;

namespace Garvora.Pos.Print;

/// <summary>
///   Writes the <c>printDocs</c> section of the settings file: read the file,
///   apply the edits, splice the section and a new <c>updatedAt</c> revision
///   into the text, and upload it — with an ETag-conditional write where the
///   store supports one, retried up to <see cref="CasAttempts"/> times when the
///   precondition fails. After a save a <c>pos.settings.changed</c> frame is
///   sent, best-effort.
/// </summary>
public sealed class PosPrintDocsWriter
{
    /// <summary>
    /// After this many lost conditional writes, the save reports Failed.
    /// </summary>
    public const int CasAttempts = 4;

    private readonly IS3Storing storage;
    private readonly Func<string> bucket;
    private readonly Func<string, CancellationToken, Task<bool>>? sendFrame;
    private readonly Func<DateTimeOffset> _now;

    /// <param name="origin">Identifies this client in change frames; by default `pc-` + six hex digits.</param>
    public PosPrintDocsWriter(IS3Storing storage, Func<string> bucket, Func<string, CancellationToken, Task<bool>>? sendFrame = null, string? origin = null, Func<DateTimeOffset>? now = null)
    {
        this.storage = storage;
        this.bucket = bucket;
        this.sendFrame = sendFrame;
        _now = now ?? (() => DateTimeOffset.UtcNow);
        // Six hex digits taken from a new GUID.
        Origin = origin ?? "pc-" + Guid.NewGuid().ToString("N")[..6];
    }

    public string Origin { get; }

    public async Task<PrintDocsSave> SaveAsync(string key, string locationId, System.Collections.Generic.IReadOnlyList<PrintDocsEdit> edits, CancellationToken ct = default)
    {
        // No read and no upload happen; Text stays null.
        if (edits.Count == 0)
        {
            return new PrintDocsSave(PrintDocsSaveKind.Unchanged);
        }
        var b = bucket();
        // Each attempt reads the file again, so the edits land on whatever another client last
        // wrote.
        for (var attempt = 0; attempt < CasAttempts; attempt++)
        {
            string raw;
            string? etag;
            try
            {
                if (storage is IS3ConditionalStoring cs)
                {
                    (raw, etag) = await cs.DownloadTextWithEtagAsync(b, key, ct).ConfigureAwait(false);
                }
                else
                {
                    raw = await storage.DownloadTextAsync(b, key, ct).ConfigureAwait(false);
                    etag = null;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // Cancellation of ct propagates. Any other exception, including a timeout's
                // cancellation, becomes a result kind.
                var kind = StorageReadFailures.Classify(ex) switch
                {
                    StorageReadFailure.NotFound => PrintDocsSaveKind.NoFile,
                    StorageReadFailure.Denied => PrintDocsSaveKind.Denied,
                    _ => PrintDocsSaveKind.Offline,
                };
                return new PrintDocsSave(kind);
            }

            System.Text.Json.Nodes.JsonObject? doc;
            try { doc = System.Text.Json.Nodes.JsonNode.Parse(raw) as System.Text.Json.Nodes.JsonObject; }
            catch (System.Text.Json.JsonException) { doc = null; }
            // Invalid JSON or a non-object root gives Failed without a further attempt in this
            // loop.
            if (doc == null)
            {
                return new PrintDocsSave(PrintDocsSaveKind.Failed);
            }

            var patched = doc;
            var applied = 0;
            // Edits apply in order, each to the previous result. A PrintDocsPatchException drops
            // only that edit.
            foreach (var e in edits)
            {
                try
                {
                    patched = e.Apply(patched);
                    applied++;
                }
                catch (PrintDocsPatchException)
                {
                    // Skipped: one member's shape, another's edit still lands.
                }
            }
            // Every edit was rejected.
            if (applied == 0)
            {
                return new PrintDocsSave(PrintDocsSaveKind.Invalid);
            }
            var nextDocs = patched["printDocs"];
            if (System.Text.Json.Nodes.JsonNode.DeepEquals(nextDocs, doc["printDocs"]))
            {
                // Nothing the edits named differs from what the settings hold — no rev consumed, no upload.
                return new PrintDocsSave(PrintDocsSaveKind.Unchanged, null, raw);
            }
            // The new revision is derived from the stored updatedAt and the injected clock.
            var rev = PosTileOrder.NextRev(PosPrintDocs.StrOf(doc["updatedAt"]), _now());
            var nextText = PosPrintDocsText.Splice(raw, new[]
            {
                new System.Collections.Generic.KeyValuePair<string, System.Text.Json.Nodes.JsonNode?>("printDocs", nextDocs?.DeepClone()),
                new System.Collections.Generic.KeyValuePair<string, System.Text.Json.Nodes.JsonNode?>("updatedAt", System.Text.Json.Nodes.JsonValue.Create(rev)),
            });
            // JsonNode accepted the text, but the splice scanner could not read it.
            if (nextText == null)
            {
                return new PrintDocsSave(PrintDocsSaveKind.Failed);
            }

            try
            {
                // The write is conditional only when the store supports it and the read returned
                // an ETag. Otherwise the upload overwrites unconditionally.
                if (storage is IS3ConditionalStoring cs2 && !string.IsNullOrEmpty(etag))
                {
                    await cs2.UploadTextConditionalAsync(b, key, nextText, etag!, ct).ConfigureAwait(false);
                }
                else
                {
                    await storage.UploadTextAsync(b, key, nextText, ct).ConfigureAwait(false);
                }
            }
            catch (S3PreconditionFailedException)
            {
                // Another writer changed the file since the read; the next attempt re-reads and
                // re-applies the edits.
                continue;
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // A failed upload is never reported as NoFile; anything not Denied counts as
                // Offline.
                var kind = StorageReadFailures.Classify(ex) == StorageReadFailure.Denied ? PrintDocsSaveKind.Denied : PrintDocsSaveKind.Offline;
                return new PrintDocsSave(kind);
            }

            // The frame is sent only after a successful upload. Cancellation while sending still
            // propagates, even though the file is already written.
            await SendFrameAsync(locationId, rev, ct).ConfigureAwait(false);
            return new PrintDocsSave(PrintDocsSaveKind.Saved, rev, nextText);
        }
        // Reached only when every attempt lost its conditional write.
        return new PrintDocsSave(PrintDocsSaveKind.Failed);
    }

    /// <summary>The change frame only (test seam): the action and its payload.</summary>
    public string Frame(string locationId, string rev) => new System.Text.Json.Nodes.JsonObject
    {
        ["action"] = "pos.settings.changed",
        ["locationId"] = locationId,
        ["data"] = new System.Text.Json.Nodes.JsonObject
        {
            ["file"] = "pos-settings",
            ["rev"] = rev,
            ["sections"] = new System.Text.Json.Nodes.JsonArray("printDocs"),
            ["by"] = "pos",
            ["at"] = _now().ToUnixTimeMilliseconds(),
            ["origin"] = Origin,
        },
    }.ToJsonString();

    private async Task SendFrameAsync(string locationId, string rev, CancellationToken ct)
    {
        // Without a sender, no frame is sent.
        if (sendFrame == null)
        {
            return;
        }
        try
        {
            await sendFrame(Frame(locationId, rev), ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Best-effort: the S3 object is already written.
        }
    }
}

/// <summary>What <see cref="PosPrintDocsWriter"/> reports. <see cref="NoFile"/> — the settings file has never been written — and
///   <see cref="Denied"/> — the store refused access — do not change between attempts. <see cref="Offline"/>, <see cref="Invalid"/>
///   and <see cref="Failed"/> are worth another attempt.</summary>
public enum PrintDocsSaveKind
{
    Saved,
    /// <summary>Nothing to edit — not a failure, and no retry is warranted.</summary>
    Unchanged,
    Offline,
    Invalid,
    Denied,
    NoFile,
    Failed,
}

/// <summary>A save's outcome, the revision it wrote, and <see cref="Text"/> — the settings text the save last saw.</summary>
/// <remarks>
///   <see cref="Text"/> is the file as read when the edits changed nothing, and the file as written after a save, so a field can
///   idle to it rather than to the pre-edit file. Null whenever no settings text is known.
/// </remarks>
public sealed record PrintDocsSave(PrintDocsSaveKind Kind, string? Rev = null, string? Text = null)
{
    /// <summary>Worth another attempt: offline, invalid or failed.</summary>
    public bool Retry => Kind is PrintDocsSaveKind.Offline or PrintDocsSaveKind.Failed or PrintDocsSaveKind.Invalid;

    /// <summary>True when nothing further for this entry needs doing: a save, or an edit that turned out to be a no-op.</summary>
    public bool Done => Kind is PrintDocsSaveKind.Saved or PrintDocsSaveKind.Unchanged;
}
