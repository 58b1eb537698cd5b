using Garvora.Core.Session;
using Garvora.Core.Storage;
using Garvora.Core.Support;
using Garvora.Orders.Hall;
using Garvora.Pos.Design.Session;
using Garvora.Pos.Hall;

namespace Garvora.Pos.Data;

/// <summary>
/// Статусы столов локации. Запись статуса — условная (по ETag) с повтором при гонке;
/// хранилище без ETag пишется безусловно.
/// </summary>
public sealed class TableStatusRepository(IS3Storing s3, ISessionProviding sessions, TimeProvider? time = null,
    Action<string>? onClosedChanged = null)
{
    private const int CasAttempts = 5;

    private long Now() => (time ?? TimeProvider.System).GetUtcNow().ToUnixTimeMilliseconds();

    private async Task<string> KeyAsync(string locationId, CancellationToken ct)
        => TableHousekeepingLogic.Path(await sessions.CurrentOwnerIdAsync(ct).ConfigureAwait(false), locationId);

    /// <summary>
    /// Снимок + ETag, с которым он прочитан. Отсутствующий файл — пустой снимок без ETag;
    /// хранилище без ETag — ETag null.
    /// </summary>
    private async Task<(TableStatusFile File, string? Etag)> SnapshotAsync(string key,
        CancellationToken ct)
    {
        try
        {
            var bucket = sessions.Brand.DataBucket;
            string text; string? etag;
            if (s3 is IS3ConditionalStoring cond)
            {
                (text, etag) = await cond.DownloadTextWithEtagAsync(bucket, key, ct).ConfigureAwait(false);
            }
            else
            {
                text = await s3.DownloadTextAsync(bucket, key, ct).ConfigureAwait(false);
                etag = null;
            }
            return (TableHousekeepingLogic.Parse(text), etag);
        }
        catch (GarvoraCoreException ex) when (ex.Kind == CoreErrorKind.NotFound)
        {
            // A missing file reads as empty. Its null ETag is what the conditional upload then
            // receives.
            return (new TableStatusFile(), null);
        }
    }

    /// <summary>Текущий снимок статусов столов локации.</summary>
    public async Task<TableStatusFile> ReadAsync(string locationId, CancellationToken ct = default)
        => (await SnapshotAsync(await KeyAsync(locationId, ct).ConfigureAwait(false), ct).ConfigureAwait(false)).File;

    /// <summary>CAS-проход: snapshot+ETag → применение → IfMatch.
    /// При гонке решение принимается заново на свежем снимке, бюджет — пять попыток,
    /// затем <see cref="IOException"/>.
    /// </summary>
    public async Task<TableStatusFile> MarkAsync(string locationId, string codeId, TableMarkStatus status,
        long? paidAt, CancellationToken ct = default)
    {
        // The write gate is checked before any read, so a refused write costs no storage traffic.
        PosWriteGate.Current.Ensure(PosWritePoint.Hall, "MarkAsync");
        var key = await KeyAsync(locationId, ct).ConfigureAwait(false);
        var bucket = sessions.Brand.DataBucket;
        for (var attempt = 0; attempt < CasAttempts; attempt++)
        {
            // The file is reread on every attempt, so Apply decides against the latest state,
            // never a stale one.
            var (file, etag) = await SnapshotAsync(key, ct).ConfigureAwait(false);
            // The timestamp is taken per attempt, so a retried write carries the time of its own
            // decision.
            var next = TableHousekeepingLogic.Apply(file, codeId, status, paidAt, Now());
            var json = TableHousekeepingLogic.Encode(next);
            // Without ETag support there is no retry, and the last writer wins.
            if (s3 is not IS3ConditionalStoring cond)
            {
                // Хранилище без ETag: условная запись не предусмотрена — обычная.
                await s3.UploadTextAsync(bucket, key, json, ct).ConfigureAwait(false);
                return Saved(locationId, file, codeId, status, next);
            }
            try
            {
                await cond.UploadTextConditionalAsync(bucket, key, json, etag, ct).ConfigureAwait(false);
                // Saved compares against the snapshot this write was based on, not an earlier
                // attempt's.
                return Saved(locationId, file, codeId, status, next);
            }
            catch (S3PreconditionFailedException)
            {
                // Кто-то сменил статус между чтением и записью — повтор на свежем снимке.
            }
        }
        // Only precondition conflicts are retried. Any other exception propagates at once, and
        // five straight conflicts end here.
        throw new IOException($"table-status: гонка записи не разрешилась за {CasAttempts} попыток ({key})");
    }

    /// <summary>Сообщает слушателю, если изменилась отметка закрытия стола.</summary>
    private Garvora.Orders.Hall.TableStatusFile Saved(string locationId, Garvora.Orders.Hall.TableStatusFile before, string codeId, TableMarkStatus status, Garvora.Orders.Hall.TableStatusFile next)
    {
        if (Garvora.Pos.Hall.GuestPlanRepublish.ClosedMarkChanged(before, codeId, status))
        {
            // The listener runs only after a successful write, and receives the location id.
            onClosedChanged?.Invoke(locationId);
        }
        return next;
    }

}
