/*
 * Saves an edit of the Quick menu tabs and tiles into the stored pos-settings JSON document, using
 * an optimistic read-edit-write loop. SaveAsync downloads the text (with an etag when storage
 * supports conditional writes), parses it, and hands the current tabs and sanitized tiles to the
 * caller's edit delegate. Rewrite then builds an edited copy with a new revision, and the patched
 * text is uploaded against the etag; a precondition failure starts another round, up to
 * CasAttempts. After a successful write the applied-note callback runs and a change frame is sent.
 * Apart from cancellation, outcomes come back as a QuickMenuSaveKind rather than as exceptions.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Storage;
using Garvora.Pos.Catalog;
using Garvora.Pos.Design.Session;
using Garvora.Pos.Design.Write;
using Garvora.Pos.Service.Arrange;

namespace Garvora.Pos.Service.QuickMenu;

/// <summary>Why a quick-menu save didn't land, or that it did.</summary>
public enum QuickMenuSaveKind
{
    Ok,
    NoFile,
    Offline,
    Denied,
    Unwritable,
    Frozen,
    Unreadable,
    Refused,
}

/// <summary>Result of saving Quick menu.</summary>
public sealed record QuickMenuSave(
    QuickMenuSaveKind Kind,
    string? Rev = null,
    string? Text = null,
    PosQuickTileSaveResult? Refused = null,
    PosQuickTilePlaced? Placed = null,
    IReadOnlyList<string>? Sections = null);

/// <summary>What the edit produced, or why it wouldn't.</summary>
public sealed record QuickMenuEdit(
    IReadOnlyList<IReadOnlyList<string>> Tabs,
    IReadOnlyDictionary<string, PosQuickTile>? Tiles = null,
    PosQuickTileSaveResult? Refused = null,
    PosQuickTilePlaced? Placed = null);

/// <summary>
/// Save the Quick menu: read <c>pos-settings</c>, apply the edit over the current Tabs and
/// Tiles, write it back against the read etag, then send the change frame.
/// </summary>
public sealed class PosQuickMenuWriter
{
    /// <summary>
    /// Number of read-edit-write rounds; if every conditional upload loses to another writer,
    /// SaveAsync reports Unreadable.
    /// </summary>
    public const int CasAttempts = 4;
    static readonly System.Text.Json.JsonSerializerOptions Out = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    readonly IS3Storing storage;
    readonly Func<string> bucket;
    readonly Func<DateTimeOffset> _now;
    readonly Func<string, System.Threading.CancellationToken, Task<bool>>? sendFrame;
    readonly Action<string, string>? noteApplied;

    public PosQuickMenuWriter(
        IS3Storing storage,
        Func<string> bucket,
        Func<string, System.Threading.CancellationToken, Task<bool>>? sendFrame = null,
        Action<string, string>? noteApplied = null,
        string? origin = null,
        Func<DateTimeOffset>? now = null)
    {
        this.storage = storage;
        this.bucket = bucket;
        this.sendFrame = sendFrame;
        this.noteApplied = noteApplied;
        _now = now ?? (() => DateTimeOffset.UtcNow);
        // Default origin is "pc-" plus the first six hex digits of a fresh GUID, for example
        // "pc-3f9a1c"; every frame carries it.
        Origin = origin ?? "pc-" + Guid.NewGuid().ToString("N")[..6];
    }

    public string Origin { get; }

    /// <summary>Read, edit and write the Quick menu, retrying when the etag no longer matches.</summary>
    public async Task<QuickMenuSave> SaveAsync(
        string key,
        string locationId,
        Func<IReadOnlyList<IReadOnlyList<string>>, IReadOnlyDictionary<string, PosQuickTile>?, QuickMenuEdit> edit,
        System.Threading.CancellationToken ct = default)
    {
        // The gate is checked before any read; Ensure repeats the check just before each upload,
        // and its PosWriteFrozenException also maps to Frozen.
        if (PosWriteGate.Current.Refuses(PosWritePoint.SettingsFile, nameof(SaveAsync)))
            return new QuickMenuSave(QuickMenuSaveKind.Frozen);

        var bkt = bucket();
        for (var attempt = 0; attempt < CasAttempts; attempt++)
        {
            string text, etag;
            try
            {
                // Without conditional storage, etag stays null and the later upload is
                // unconditional.
                if (storage is IS3ConditionalStoring cas)
                    (text, etag) = await cas.DownloadTextWithEtagAsync(bkt, key, ct).ConfigureAwait(false);
                else
                    (text, etag) = (await storage.DownloadTextAsync(bkt, key, ct).ConfigureAwait(false), null);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // Because of the filter, cancellation through ct propagates; any other read
                // failure maps as NotFound to NoFile, Denied to Denied, and anything else to
                // Offline.
                return new QuickMenuSave(StorageReadFailures.Classify(ex) switch
                {
                    StorageReadFailure.NotFound => QuickMenuSaveKind.NoFile,
                    StorageReadFailure.Denied => QuickMenuSaveKind.Denied,
                    _ => QuickMenuSaveKind.Offline,
                });
            }

            JsonObject? root;
            try { root = JsonNode.Parse(text) as JsonObject; }
            catch (JsonException) { root = null; }
            // Invalid JSON and a top level that isn't an object, such as an array, both end as
            // Unreadable with no retry.
            if (root == null) return new QuickMenuSave(QuickMenuSaveKind.Unreadable);

            var tabs = PosFavorites.QuickMenuTabs(root["quickMenuTabs"]);
            var current = PosQuickTiles.Sanitize(root["quickTiles"]);
            // The delegate runs again on each retry with the newly read tabs and tiles, so it may
            // be called up to CasAttempts times.
            var edited = edit(tabs, current);
            // A refusal returns before anything is written, still passing back the edit's Placed
            // value.
            if (edited.Refused is { } why)
                return new QuickMenuSave(QuickMenuSaveKind.Refused, Refused: why, Placed: edited.Placed);

            if (Rewrite(root, edited, _now()) is not (var output, var rev))
                return new QuickMenuSave(QuickMenuSaveKind.Unreadable);

            // Both the sections and the upload text are derived from the original root and the
            // rewritten output; the sections go into the result and the frame.
            var sections = PosDesignWriter.Sections(root, output);
            var nextText = PosDesignWriter.Patch(text, root, output);
            try
            {
                PosWriteGate.Current.Ensure(PosWritePoint.SettingsFile, nameof(SaveAsync));
                // An empty etag also falls back to a plain upload; a precondition failure on the
                // conditional path continues the loop with a fresh download.
                if (storage is IS3ConditionalStoring cas2 && !string.IsNullOrEmpty(etag))
                    await cas2.UploadTextConditionalAsync(bkt, key, nextText, etag, ct).ConfigureAwait(false);
                else
                    await storage.UploadTextAsync(bkt, key, nextText, ct).ConfigureAwait(false);
            }
            catch (S3PreconditionFailedException) { continue; }
            catch (PosWriteFrozenException)
            {
                return new QuickMenuSave(QuickMenuSaveKind.Frozen);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // Write failures classified as Denied become Unwritable; anything else becomes
                // Offline.
                return new QuickMenuSave(StorageReadFailures.Classify(ex) == StorageReadFailure.Denied
                    ? QuickMenuSaveKind.Unwritable : QuickMenuSaveKind.Offline);
            }

            // The callback gets the location and new rev; its exceptions are swallowed because the
            // data is already saved and the result stays Ok.
            try { noteApplied?.Invoke(locationId, rev); }
            catch (Exception) { }
            // Send failures are ignored, but a cancellation here still propagates after the upload
            // has already succeeded.
            await SendFrameAsync(locationId, rev, sections, ct).ConfigureAwait(false);
            return new QuickMenuSave(QuickMenuSaveKind.Ok, Rev: rev, Text: nextText, Placed: edited.Placed, Sections: sections);
        }
        // Reached only after CasAttempts consecutive precondition failures.
        return new QuickMenuSave(QuickMenuSaveKind.Unreadable);
    }

    /// <summary>Patch Quick menu into one parsed pos-settings document. Null when the copy isn't an object.</summary>
    internal static (JsonObject Document, string Rev)? Rewrite(JsonObject root, QuickMenuEdit edit, DateTimeOffset now)
    {
        if (root.DeepClone() is not JsonObject output) return null;
        // The previous revision is used only when updatedAt is a JSON string; otherwise NextRev
        // gets null.
        var oldRev = root["updatedAt"] is JsonValue value && value.GetValueKind() == JsonValueKind.String
            ? value.GetValue<string>() : null;
        var rev = PosTileOrder.NextRev(oldRev, now);
        // The tabs are always replaced, even when the edit leaves them unchanged.
        output["quickMenuTabs"] = PosQuickTileSave.TabsJson(edit.Tabs);
        // An empty tile set does not create a missing quickTiles key, but an existing key is still
        // rewritten from it.
        if (edit.Tiles is { } tiles && (tiles.Count > 0 || root.ContainsKey("quickTiles")))
            output["quickTiles"] = PosQuickTileSave.TilesJson(tiles, root["quickTiles"]);
        // The same rev string goes to updatedAt, noteApplied and the frame.
        output["updatedAt"] = rev;
        return (output, rev);
    }

    /// <summary>The real-time message, exactly as POS expects it.</summary>
    public string Frame(string locationId, string rev, IReadOnlyList<string> sections)
    {
        // For example, sections ["quickMenuTabs"] produce data.sections ["quickMenuTabs"]; "at"
        // takes the clock when the frame is built, in Unix milliseconds.
        var sectionJson = new JsonArray();
        foreach (var section in sections)
            sectionJson.Add(section);
        return new JsonObject
        {
            ["action"] = "pos.settings.changed",
            ["locationId"] = locationId,
            ["data"] = new JsonObject { ["file"] = "pos-settings", ["rev"] = rev, ["sections"] = sectionJson, ["by"] = "pos", ["at"] = _now().ToUnixTimeMilliseconds(), ["origin"] = Origin },
        }.ToJsonString(Out);
    }

    async Task SendFrameAsync(string locationId, string rev, IReadOnlyList<string> sections, System.Threading.CancellationToken ct)
    {
        // Without a sender, no frame is built.
        if (sendFrame == null) return;
        var frame = Frame(locationId, rev, sections);
        try { await sendFrame(frame, ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException) { }
    }
}
