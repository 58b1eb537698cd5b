/*
 * Loads and saves a location's tax-free settings object in the brand data bucket, under a key
 * built from the current session owner and the location id. Reading gives the defaults when the
 * object does not exist and falls back to PeekText on other failures except cancellation. Saving
 * re-reads the stored object on each attempt and merges the new settings into it with Encode. With
 * conditional storage it then writes on the ETag it read, retrying up to CasAttempts times when
 * the precondition fails; without it, it writes once unconditionally.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Session;
using Garvora.Core.Storage;
using Garvora.Core.Support;

namespace Garvora.Pos.Money.TaxFree;

/// <summary>The tax-free settings file of a location. Optimistic concurrency through the object
/// ETag; an update that does not win is retried on top of the fresh object a bounded number of
/// times.</summary>
public sealed class PosTaxFreeSettingsRepository(IS3Storing s3, ISessionProviding sessions, TimeProvider? time = null)
{
    private readonly IS3Storing s3 = s3;
    private readonly ISessionProviding sessions = sessions;
    private readonly TimeProvider time = time ?? TimeProvider.System;
    /// <summary>
    /// The key depends on the current owner, so it is resolved again on every call.
    /// </summary>
    private async Task<string> KeyAsync(string locationId, CancellationToken ct)
        => PosTaxFree.SettingsPath(await sessions.CurrentOwnerIdAsync(ct).ConfigureAwait(false), locationId);

    public async Task<TaxFreeSettings> ReadAsync(string locationId, string country, CancellationToken ct = default)
    {
        var key = await KeyAsync(locationId, ct).ConfigureAwait(false);
        var bucket = sessions.Brand.DataBucket;
        try { return PosTaxFree.Parse(await s3.DownloadTextAsync(bucket, key, ct).ConfigureAwait(false), country); }
        catch (GarvoraCoreException ex) when (ex.Kind == CoreErrorKind.NotFound) { return TaxFreeSettings.Default; }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Offline — last synchronized copy.
            return PosTaxFree.Parse(s3.PeekText(bucket, key), country);
        }
    }

    /// <summary>Read-modify-write, retried when the conditional write loses.</summary>
    public async Task<TaxFreeSettings> SaveAsync(string locationId, TaxFreeSettings next, string country,
        CancellationToken ct = default)
    {
        // The write gate is checked before the store is read.
        Garvora.Pos.Design.Session.PosWriteGate.Current.Ensure(Garvora.Pos.Design.Session.PosWritePoint.SettingsFile, nameof(SaveAsync));
        var key = await KeyAsync(locationId, ct).ConfigureAwait(false);
        var bucket = sessions.Brand.DataBucket;
        for (var attempt = 0; attempt < CasAttempts; attempt++)
        {
            JsonObject? prev = null;
            string? etag = null;
            try
            {
                (string Body, string ETag) doc = s3 is IS3ConditionalStoring cond
                    ? await cond.DownloadTextWithEtagAsync(bucket, key, ct).ConfigureAwait(false)
                    : (await s3.DownloadTextAsync(bucket, key, ct).ConfigureAwait(false), null!);
                etag = doc.ETag;
                // An unparseable body counts as no previous object, so Encode works from next
                // alone.
                try { prev = JsonNode.Parse(doc.Body) as JsonObject; } catch (JsonException) { prev = null; }
            }
            catch (GarvoraCoreException ex) when (ex.Kind == CoreErrorKind.NotFound) { }

            // Each attempt takes a fresh timestamp and merges onto the freshly downloaded object.
            var body = PosTaxFree.Encode(prev, next, (time ?? TimeProvider.System).GetUtcNow(), country);
            // The caller gets back the parsed form of exactly what was written.
            var written = PosTaxFree.Parse(body, country);
            // Without conditional storage the write is last-writer-wins.
            if (s3 is not IS3ConditionalStoring c)
            {
                await s3.UploadTextAsync(bucket, key, body, ct).ConfigureAwait(false);
                return written;
            }
            try { await c.UploadTextConditionalAsync(bucket, key, body, etag, ct).ConfigureAwait(false); return written; }
            catch (S3PreconditionFailedException) { prev = null; etag = null; }
        }
        // After five lost races the save fails with an IOException naming the key.
        throw new IOException($"tax-free: гонка записи не разрешилась за {CasAttempts} попыток ({key})");
    }

    private const int CasAttempts = 5;
}
