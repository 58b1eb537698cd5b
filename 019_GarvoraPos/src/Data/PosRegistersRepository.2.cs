/*
 * Reads and rewrites the shared per-location registers document in S3 storage, under a key built
 * from the current session owner. MutateAsync takes a fresh snapshot and applies the caller's
 * transform to it. When the store supports ETags, it uploads conditionally and, if the upload is
 * rejected, re-reads and re-applies the transform, up to four times. A missing object reads as an
 * empty document.
 */
using System.Text.Json.Nodes;
using Garvora.Core.Session;
using Garvora.Core.Storage;
using Garvora.Core.Support;

namespace Garvora.Pos.Data;

public sealed class PosRegistersRepository : IPosRegistersStore
{
    /// <summary>
    /// Total read-transform-write rounds. The transform can run this many times for a single call,
    /// so it should give the same result when it is repeated.
    /// </summary>
    private const int CasAttempts = 4;

    private readonly IS3Storing _s3;
    private readonly ISessionProviding _sessions;
    private readonly TimeProvider _time;

    public PosRegistersRepository(IS3Storing s3, ISessionProviding sessions, TimeProvider? time = null)
    {
        _s3 = s3;
        _sessions = sessions;
        _time = time ?? TimeProvider.System;
    }

    private async Task<string> KeyAsync(string locationId, CancellationToken ct) =>
        PosRegisterControl.Path(await _sessions.CurrentOwnerIdAsync(ct).ConfigureAwait(false), locationId);

    private async Task<(JsonObject Doc, string? Etag)> SnapshotAsync(string key, CancellationToken ct)
    {
        try
        {
            var bucket = _sessions.Brand.DataBucket;
            string text;
            string? etag;
            // With conditional storage, the ETag of the downloaded text is kept so that a later
            // upload is refused if someone else wrote in between. Otherwise etag stays null.
            if (_s3 is IS3ConditionalStoring cond)
            {
                (text, etag) = await cond.DownloadTextWithEtagAsync(bucket, key, ct).ConfigureAwait(false);
            }
            else
            {
                text = await _s3.DownloadTextAsync(bucket, key, ct).ConfigureAwait(false);
                etag = null;
            }
            return (PosRegisterControl.Parse(text), etag);
        }
        catch (GarvoraCoreException ex) when (ex.Kind == CoreErrorKind.NotFound)
        {
            // A NotFound error means the document does not exist yet, so the caller gets an empty
            // document with no ETag.
            return (PosRegisterControl.Empty(), null);
        }
    }

    public async Task<JsonObject> ReadAsync(string locationId, CancellationToken ct = default) =>
        (await SnapshotAsync(await KeyAsync(locationId, ct).ConfigureAwait(false), ct).ConfigureAwait(false)).Doc;

    public async Task<JsonObject> MutateAsync(
        string locationId,
        Func<JsonObject, JsonObject> fn,
        CancellationToken ct = default)
    {
        var key = await KeyAsync(locationId, ct).ConfigureAwait(false);
        var bucket = _sessions.Brand.DataBucket;
        for (var attempt = 0; attempt < CasAttempts; attempt++)
        {
            var (doc, etag) = await SnapshotAsync(key, ct).ConfigureAwait(false);
            var next = fn(doc);
            // Transforms in PosRegisterControl return the very same instance when nothing changes,
            // so reference equality skips the upload entirely.
            if (ReferenceEquals(next, doc)) return doc; // Без изменений записи не требуется.
            // Encode stamps v and updatedAt on a copy, so the next object returned to the caller
            // does not carry the new updatedAt.
            var text = PosRegisterControl.Encode(next, _time.GetUtcNow().ToString("O"));
            if (_s3 is not IS3ConditionalStoring cond)
            {
                // Хранилище без ETag: пишем без условия.
                await _s3.UploadTextAsync(bucket, key, text, ct).ConfigureAwait(false);
                return next;
            }
            try
            {
                await cond.UploadTextConditionalAsync(bucket, key, text, etag, ct).ConfigureAwait(false);
                return next;
            }
            catch (S3PreconditionFailedException)
            {
                // Документ изменился после чтения: повторить.
                continue;
            }
        }
        // Reached only after every attempt hit a precondition failure. Other exceptions leave the
        // loop at once.
        throw new IOException($"pos-registers: гонка записи не разрешилась за {CasAttempts} попыток ({key})");
    }
}
