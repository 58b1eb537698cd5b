using Garvora.Core.Storage;
using Garvora.Core.Session;
using Garvora.Core.Support;
using Garvora.Sync;
using Garvora.Pos.Sync;
using Garvora.Pos.Design.Session;

namespace Garvora.Pos.Hall.Waitlist;

/// <summary>
/// waitlist store: файл очереди владельца в бакете бренда.
/// Мутации — snapshot + повтор: при условном хранилище запись идёт с If-Match по ETag,
/// 412 → перечитать и применить операцию заново.
/// </summary>
public sealed class WaitlistRepository(IS3Storing s3, ISessionProviding sessions, TimeProvider? time = null)
    : IWaitlistStore
{
    private const int CasAttempts = 5;

    private long Now() => (time ?? TimeProvider.System).GetUtcNow().ToUnixTimeMilliseconds();

    /// <summary>Разовое чтение файла (api-waitlist.ts readWaitlistFile).</summary>
    public Task<CopyRead<WaitlistFile>> ReadAsync(string locationId, CancellationToken ct = default)
        => PosCanonRead.ReadOwnerFileAsync(s3, sessions, WaitlistCodec.OwnerFile(locationId), WaitlistFile.Empty, WaitlistCodec.Parse, Now, ct);

    /// <summary>Снимок файла + etag объекта (null — объекта нет → первая запись create).</summary>
    private async Task<(WaitlistFile File, string? Etag)> SnapshotAsync(string bucket, string key, CancellationToken ct)
    {
        try
        {
            if (s3 is IS3ConditionalStoring cas)
            {
                var (txt, etag) = await cas.DownloadTextWithEtagAsync(bucket, key, ct).ConfigureAwait(false);
                return (WaitlistCodec.Parse(txt), etag);
            }
            var t = await s3.DownloadTextAsync(bucket, key, ct).ConfigureAwait(false);
            return (WaitlistCodec.Parse(t), null);
        }
        catch (GarvoraCoreException ex) when (StorageReadFailures.Classify(ex) == StorageReadFailure.NotFound)
        {
            // A missing object (NotFound, or an Http 404) is treated as a missing file: empty list and null etag.
            // Any other failure propagates, so the mutation fails instead of overwriting the list.
            return (WaitlistFile.Empty, null); // первая запись очереди
        }
    }

    /// <summary>Чтение, операция над списком, запись (повтор при гонке записи).</summary>
    public async Task<WaitlistFile> MutateAsync(string locationId, Func<IReadOnlyList<WaitlistEntry>, IReadOnlyList<WaitlistEntry>> op, CancellationToken ct = default)
    {
        // The write gate is checked before any read or upload.
        PosWriteGate.Current.Ensure(PosWritePoint.Hall);
        var ownerId = await sessions.CurrentOwnerIdAsync(ct).ConfigureAwait(false);
        var key = WaitlistCodec.Path(ownerId, locationId);
        var bucket = sessions.Brand.DataBucket;

        for (var attempt = 0; attempt < CasAttempts; attempt++)
        {
            // Re-read on every attempt so op runs against the latest list. op may therefore run up
            // to CasAttempts times and must depend only on its input.
            var (file, etag) = await SnapshotAsync(bucket, key, ct).ConfigureAwait(false);
            var now = Now();
            var next = file with { Entries = WaitlistCodec.Prune(op(file.Entries), now), UpdatedAt = WaitlistCodec.Iso(now) };
            var body = WaitlistCodec.Encode(next, now);

            // Without conditional storage the upload is unconditional and there is no retry.
            if (s3 is not IS3ConditionalStoring cas)
            {
                await s3.UploadTextAsync(bucket, key, body, ct).ConfigureAwait(false);
                return next;
            }
            try
            {
                // The upload is conditional on the etag from this attempt's snapshot.
                await cas.UploadTextConditionalAsync(bucket, key, body, etag, ct).ConfigureAwait(false);
                return next;
            }
            catch (S3PreconditionFailedException) { /* гонка: другое устройство записало раньше */ }
        }
        // Reached only after every attempt failed its precondition.
        throw new IOException($"table-waitlist: гонка записи не разрешилась за {CasAttempts} попыток ({key})");
    }

}
