using Garvora.Core.Storage;
using Garvora.Pos.Design.Session;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Garvora.Pos.Service.Arrange;

/// <summary>Outcome of <see cref="PosCategoryOrderWriter.SaveAsync"/>.</summary>
public enum CategoryOrderSaveKind
{
    /// <summary>Wrote the cloud file; <see cref="CategoryOrderSave.Rev"/> carries
    /// the new revision and <see cref="CategoryOrderSave.Text"/> the exact text
    /// that went up.</summary>
    Saved,
    /// <summary>The changes reduce to nothing on the file as it stands — nothing
    /// to upload, nothing to retry.</summary>
    Unchanged,
    /// <summary>Offline — the edit stays in the local pile and publishes when the
    /// file is reachable again.</summary>
    Offline,
    /// <summary>The file does not exist yet — a later save recovers.</summary>
    NoFile,
    /// <summary><see cref="PosWritePoint.SettingsFile"/> is refused on this
    /// deployment, or the cloud refused the read or write.</summary>
    Denied,
    /// <summary>The file could not be parsed, or the revision moved on under the
    /// save on every attempt.</summary>
    Failed,
    /// <summary>No change carries anything to write.</summary>
    Invalid
}

/// <summary>The result of a cloud save — see <see cref="CategoryOrderSaveKind"/>.
/// <see cref="Rev"/> is present when the kind is
/// <see cref="CategoryOrderSaveKind.Saved"/>; <see cref="Text"/> is the text the
/// cloud holds afterwards.</summary>
/// <param name="Kind">The outcome.</param>
/// <param name="Rev">The revision the cloud holds afterwards (Saved only).</param>
/// <param name="Text">The document that the cloud holds afterwards.</param>
public sealed record CategoryOrderSave(CategoryOrderSaveKind Kind, string? Rev = null, string? Text = null)
{
    /// <summary>Worth retrying — nothing wrong with the edit: offline, NoFile, or
    /// a failed save.</summary>
    public bool Retry => Kind is CategoryOrderSaveKind.Offline
        or CategoryOrderSaveKind.NoFile or CategoryOrderSaveKind.Failed;

    /// <summary>Nothing left to do for this edit (saved or already in place) —
    /// drop it from the local pile.</summary>
    public bool Done => Kind is CategoryOrderSaveKind.Saved or CategoryOrderSaveKind.Unchanged;
}

/// <summary>
/// POS → cloud write of the <c>pos-settings</c> <c>categoryOrder</c> section:
/// read the current file, mutate the <c>categoryOrder</c> part
/// (<see cref="PosCategoryOrder.PatchFile"/>), upload conditionally on the
/// revision read and retry bounded on <see cref="S3PreconditionFailedException"/>.
/// </summary>
/// <param name="storage">The POS cloud storage.</param>
/// <param name="bucket">Settings bucket for the location.</param>
/// <param name="sendFrame">Optional: after the cloud write, send the notification
/// frame so other devices of the location update at once. Failure is swallowed.</param>
/// <param name="origin">Stamped on the notification frame so a device can tell
/// its own save's echo from another one's. Defaults to <c>pc-&lt;6 hex&gt;</c>.</param>
/// <param name="now">Clock for the patch and the frame — test-injectable.</param>
public sealed class PosCategoryOrderWriter(IS3Storing storage, Func<string> bucket,
    Func<string, CancellationToken, Task<bool>>? sendFrame = null, string? origin = null,
    Func<DateTimeOffset>? now = null)
{
    /// <summary>Bounded conditional upload attempts.</summary>
    public const int CasAttempts = 4;

    /// <summary>
    /// Defaults to the system UTC clock; the same clock stamps both the patch and the frame's "at".
    /// </summary>
    private readonly Func<DateTimeOffset> _now = now ?? (() => DateTimeOffset.UtcNow);

    /// <summary>This install's origin tag — stamped on the notification frame.</summary>
    public string Origin { get; } = origin ?? "pc-" + Guid.NewGuid().ToString("N")[..6];

    /// <summary>POS → cloud write of one or a batch of changes — one file
    /// read/patch/upload with up to <see cref="CasAttempts"/> conditional attempts,
    /// one notification frame.</summary>
    /// <param name="key">The location's <c>pos-settings</c> cloud key.</param>
    /// <param name="locationId">The location id the notification frame carries.</param>
    /// <param name="changes">What to edit, in flush order.</param>
    public async Task<CategoryOrderSave> SaveAsync(string key, string locationId,
        IReadOnlyList<CategoryOrderChange> changes, CancellationToken ct = default)
    {
        // Deployments that refuse the settings file never touch the cloud.
        if (PosWriteGate.Current.Refuses(PosWritePoint.SettingsFile, nameof(SaveAsync)))
        {
            // Refused before any read, so a refused deployment makes no cloud call at all.
            return new(CategoryOrderSaveKind.Denied, null, null);
        }

        // An empty batch is reported as Unchanged without reading the file, so the caller treats
        // it as done.
        if (changes.Count == 0)
        {
            return new(CategoryOrderSaveKind.Unchanged, null, null);
        }

        // Nothing this writer can patch: the read and upload are skipped.
        if (changes.All(c => !c.IsValid))
        {
            // Only a batch where every change is invalid stops here; a mixed batch goes to
            // PatchFile whole, invalid changes included.
            return new(CategoryOrderSaveKind.Invalid, null, null);
        }

        string bucketName = bucket();
        // Each attempt re-reads the file and rebuilds the patch on the revision just read, so a
        // lost race is retried against the other writer's result. After four conflicts the loop
        // falls through to Failed.
        for (int attempt = 0; attempt < CasAttempts; attempt++)
        {
            // A backend without revisions returns a null revision — then the
            // upload below runs unconditional.
            string currentText;
            string? originRev;
            try
            {
                if (storage is IS3ConditionalStoring conditional)
                {
                    (currentText, originRev) = await conditional.DownloadTextWithEtagAsync(bucketName, key, ct)
                        .ConfigureAwait(false);
                }
                else
                {
                    currentText = await storage.DownloadTextAsync(bucketName, key, ct).ConfigureAwait(false);
                    originRev = null;
                }
            }
            catch (Exception exc) when (exc is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // A read failure ends the save at once and is not retried here. Cancellation of ct
                // propagates; any other OperationCanceledException is classified like any other
                // failure.
                return new(StorageReadFailures.Classify(exc) switch
                {
                    StorageReadFailure.NotFound => CategoryOrderSaveKind.NoFile,
                    StorageReadFailure.Denied => CategoryOrderSaveKind.Denied,
                    _ => CategoryOrderSaveKind.Offline
                }, null, null);
            }

            JsonObject? file;
            try
            {
                // A parseable document whose root is not an object (an array, a literal, "null")
                // also ends up null here and fails the save.
                file = JsonNode.Parse(currentText) as JsonObject;
            }
            catch (JsonException)
            {
                file = null;
            }

            if (file is null)
            {
                return new(CategoryOrderSaveKind.Failed, null, null);
            }

            CategoryOrderPatch patch = PosCategoryOrder.PatchFile(file, changes, _now());
            if (patch.Kind == CategoryOrderPatchKind.Unchanged)
            {
                // The current text is returned so the caller still sees what the cloud holds.
                return new(CategoryOrderSaveKind.Unchanged, null, currentText);
            }

            string nextText = PosCategoryOrder.Text(patch.File);
            try
            {
                // The upload is conditional only when a revision came back; a null or empty
                // revision means a plain upload, which does not detect concurrent writers.
                if (storage is IS3ConditionalStoring conditional && !System.String.IsNullOrEmpty(originRev))
                {
                    await conditional.UploadTextConditionalAsync(bucketName, key,
                        nextText, originRev, ct).ConfigureAwait(false);
                }
                else
                {
                    await storage.UploadTextAsync(bucketName, key, nextText, ct).ConfigureAwait(false);
                }
            }
            catch (S3PreconditionFailedException)
            {
                // This catch must stay ahead of the general one, or a revision conflict would
                // report Offline instead of retrying.
                continue;
            }
            catch (Exception exc) when (exc is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // Upload errors have no NoFile outcome: anything that is not Denied reads as
                // Offline.
                return new(StorageReadFailures.Classify(exc) == StorageReadFailure.Denied
                    ? CategoryOrderSaveKind.Denied : CategoryOrderSaveKind.Offline, null, null);
            }

            // The notification is best-effort; the cloud write above is the data path.
            await SendFrameAsync(locationId, patch.Rev, patch.TileOrderChanged, ct).ConfigureAwait(false);
            // The revision reported is the patch's own, not the storage revision, and it is the
            // same one the frame carries.
            return new(CategoryOrderSaveKind.Saved, patch.Rev, nextText);
        }

        // Every attempt lost to a concurrent writer; Failed counts as retryable.
        return new(CategoryOrderSaveKind.Failed, null, null);
    }

    /// <summary>The <c>pos.settings.changed</c> notification frame: the location,
    /// the file, the new revision, the changed sections
    /// (<c>categoryOrder</c>{, <c>tileOrder</c>}), the time and the origin.</summary>
    /// <param name="locationId">The location the frame is about.</param>
    /// <param name="rev">The new revision.</param>
    /// <param name="tileOrder">The save touched a tile order as well.</param>
    public string Frame(string locationId, string rev, bool tileOrder = false)
    {
        // categoryOrder is always listed, and comes first; tileOrder is appended only when the
        // patch reports it changed.
        JsonArray sections = new("categoryOrder");
        if (tileOrder)
        {
            sections.Add("tileOrder");
        }

        return new JsonObject
        {
            ["action"] = "pos.settings.changed",
            ["locationId"] = locationId,
            ["data"] = new JsonObject
            {
                ["file"] = "pos-settings",
                ["rev"] = rev,
                ["sections"] = sections,
                ["by"] = "pos",
                ["at"] = _now().ToUnixTimeMilliseconds(),
                ["origin"] = Origin
            }
        }.ToJsonString();
    }

    private async Task SendFrameAsync(string locationId, string rev, bool tileOrder, CancellationToken ct)
    {
        if (sendFrame is null)
        {
            return;
        }

        try
        {
            // Errors from the sender are swallowed, but cancellation of ct propagates
            // out of SaveAsync even though the upload has already landed.
            await sendFrame(Frame(locationId, rev, tileOrder), ct).ConfigureAwait(false);
        }
        catch (Exception exc) when (exc is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // Best-effort only.
        }
    }
}
