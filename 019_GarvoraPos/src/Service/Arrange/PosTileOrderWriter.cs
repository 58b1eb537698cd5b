namespace Garvora.Pos.Service.Arrange;

/// <summary>
/// The tile order save's outcome kind: saved → done; offline → retry later; no such file,
/// denied or failed → the save did not land.
/// </summary>
public enum TileOrderSaveKind
{
    Saved,
    Offline,
    NoFile,
    Denied,
    Failed,
}

/// <summary>
/// One save's outcome.
/// </summary>
/// <param name="Rev">The saved revision, when the save landed.</param>
public sealed record TileOrderSave(TileOrderSaveKind Kind, string? Rev = null)
{
    /// <summary>The two kinds worth retrying.</summary>
    public bool Retry => Kind is TileOrderSaveKind.Offline or TileOrderSaveKind.Failed;
}

/// <summary>
/// The write path for a shop's tile-arrangement ORDER: whole-file ETag CAS under the key
/// in the shared bucket, a merge that touches only the tile order, then one best-effort
/// wire frame to connected screens.
/// </summary>
public sealed class PosTileOrderWriter
{
    private readonly Garvora.Core.Storage.IS3Storing _storage;
    private readonly Func<string> _bucket;
    /// <summary>
    /// When this is null, saves land but no frame is sent.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<bool>>? _sendFrame;
    private readonly Func<DateTimeOffset> _now;

    /// <summary>
    /// CAS attempts — each re-reads and re-merges, so a push landing between is never
    /// clobbered.
    /// </summary>
    public const int CasAttempts = 3;

    public PosTileOrderWriter(
        Garvora.Core.Storage.IS3Storing storage,
        Func<string> bucket,
        Func<string, CancellationToken, Task<bool>>? sendFrame = null,
        string? origin = null,
        Func<DateTimeOffset>? now = null)
    {
        _storage = storage;
        _bucket = bucket;
        _sendFrame = sendFrame;
        _now = now ?? (() => DateTimeOffset.UtcNow);
        // Without an origin, each writer instance labels itself "pc-" plus six random hex
        // characters.
        Origin = origin ?? "pc-" + Guid.NewGuid().ToString("N")[..6];
    }

    /// <summary>Labels the frames sent by this PC.</summary>
    public string Origin { get; }

    /// <summary>Saves the tile order: read, merge, conditional upload, then the frame.</summary>
    public async Task<TileOrderSave> SaveAsync(
        string key,
        string locationId,
        IReadOnlyList<string> order,
        CancellationToken ct = default)
    {
        if (Design.Session.PosWriteGate.Current.Refuses(Design.Session.PosWritePoint.SettingsFile, nameof(SaveAsync)))
        {
            return new TileOrderSave(TileOrderSaveKind.Denied);
        }

        // The bucket is resolved once per save, so every CAS attempt targets the same bucket.
        var objectKey = _bucket();
        for (var attempt = 0; attempt < CasAttempts; attempt++)
        {
            string text;
            string? etag;
            try
            {
                // Storage without conditional support yields no ETag. The upload then falls back
                // to an unconditional write, which can overwrite a concurrent editor.
                if (_storage is Garvora.Core.Storage.IS3ConditionalStoring storing)
                {
                    (text, etag) = await storing.DownloadTextWithEtagAsync(objectKey, key, ct).ConfigureAwait(false);
                }
                else
                {
                    text = await _storage.DownloadTextAsync(objectKey, key, ct).ConfigureAwait(false);
                    etag = null;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                var kind = Classify(ex) switch
                {
                    Garvora.Core.Storage.StorageReadFailure.NotFound => TileOrderSaveKind.NoFile,
                    Garvora.Core.Storage.StorageReadFailure.Denied => TileOrderSaveKind.Denied,
                    _ => TileOrderSaveKind.Offline,
                };
                return new TileOrderSave(kind);
            }

            // Re-merged on every attempt against the freshly read text, so the revision is always
            // newer than the latest updatedAt.
            var merged = PosTileOrder.Rewrite(text, order, _now());
            if (merged is null)
            {
                return new TileOrderSave(TileOrderSaveKind.Failed); // editors write valid JSON: not transient
            }

            var (nextText, rev) = merged.Value;
            try
            {
                if (_storage is Garvora.Core.Storage.IS3ConditionalStoring conditional && !string.IsNullOrEmpty(etag))
                {
                    await conditional.UploadTextConditionalAsync(objectKey, key, nextText, etag, ct)
                        .ConfigureAwait(false);
                }
                else
                {
                    await _storage.UploadTextAsync(objectKey, key, nextText, ct).ConfigureAwait(false);
                }
            }
            catch (Garvora.Core.Storage.S3PreconditionFailedException)
            {
                continue; // benign: another editor won this key's window — re-read and re-merge
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                return new TileOrderSave(Classify(ex) == Garvora.Core.Storage.StorageReadFailure.Denied
                    ? TileOrderSaveKind.Denied
                    : TileOrderSaveKind.Offline);
            }

            // The frame is sent only after the upload lands. Its outcome never changes the Saved
            // result.
            await SendFrameAsync(locationId, rev, ct).ConfigureAwait(false);
            return new TileOrderSave(TileOrderSaveKind.Saved, rev);
        }

        // Every attempt lost the ETag race. Failed counts as retryable.
        return new TileOrderSave(TileOrderSaveKind.Failed);
    }

    private static Garvora.Core.Storage.StorageReadFailure Classify(Exception ex) => Garvora.Core.Storage.StorageReadFailures.Classify(ex);

    /// <summary>
    /// The wire frame announcing the saved tile order (kind pos-settings, one section).
    /// </summary>
    public string Frame(string locationId, string rev)
    {
        // "at" is the send time, which can differ from the revision time.
        var at = _now().ToUnixTimeMilliseconds();
        return new System.Text.Json.Nodes.JsonObject
        {
            ["action"] = "pos.settings.changed",
            ["locationId"] = locationId,
            ["data"] = new System.Text.Json.Nodes.JsonObject
            {
                ["file"] = "pos-settings",
                ["rev"] = rev,
                ["sections"] = new System.Text.Json.Nodes.JsonArray("tileOrder"),
                ["by"] = "pos",
                ["at"] = at,
                ["origin"] = Origin,
            },
        }.ToJsonString();
    }

    private async Task SendFrameAsync(string locationId, string rev, CancellationToken ct)
    {
        if (_sendFrame is null)
        {
            return;
        }

        try
        {
            await _sendFrame(Frame(locationId, rev), ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // the PC saved and got its revision — the frame is best-effort by contract
        }
    }
}
