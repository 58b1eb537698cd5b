using Garvora.Core.Session;
using Garvora.Core.Storage;
using Garvora.Pos.Hall;

namespace Garvora.Pos.Data;

/// <summary>
/// Общее состояние столов отдела в S3-объекте бакета данных бренда. Запись идёт
/// CAS-циклом (<see cref="IS3ConditionalStoring"/>): при
/// <see cref="S3PreconditionFailedException"/> объект перечитывается и запись
/// повторяется. Хранилище без условных записей получает безусловную запись.
/// </summary>
public sealed class TableStatusRepository
{
    /// <summary>
    /// Storage is checked for IS3ConditionalStoring on every call, so an unconditional store never
    /// takes part in the version check.
    /// </summary>
    private readonly IS3Storing _s3;
    private readonly ISessionProviding _sessions;
    private readonly TimeProvider _time;

    private const int CasAttempts = 5;

    public TableStatusRepository(IS3Storing s3, ISessionProviding sessions, TimeProvider? time = null)
    {
        _s3 = s3;
        _sessions = sessions;
        _time = time ?? TimeProvider.System;
    }

    private long Now() => _time.GetUtcNow().ToUnixTimeMilliseconds();

    /// <summary>
    /// The key depends on the current session owner, so MarkAsync resolves it once and all attempts
    /// write the same object.
    /// </summary>
    private async Task<string> KeyAsync(string locationId, CancellationToken ct)
        => TableHousekeepingLogic.Path(await _sessions.CurrentOwnerIdAsync(ct).ConfigureAwait(false), locationId);

    /// <summary>
    /// Текущий файл и ETag его версии; <c>null</c>-версия — объект ещё не записан
    /// либо хранилище без условных записей.
    /// </summary>
    private async Task<(TableStatusFile File, string? ETag)> SnapshotAsync(string key, CancellationToken ct)
    {
        try
        {
            var bucket = _sessions.Brand.DataBucket;
            string raw;
            string? etag;
            if (_s3 is IS3ConditionalStoring conditional)
                (raw, etag) = await conditional.DownloadTextWithEtagAsync(bucket, key, ct).ConfigureAwait(false);
            else
            {
                raw = await _s3.DownloadTextAsync(bucket, key, ct).ConfigureAwait(false);
                etag = null;
            }
            return (TableHousekeepingLogic.Parse(raw), etag);
        }
        catch (Garvora.Core.Support.GarvoraCoreException ex) when (ex.Kind == Garvora.Core.Support.CoreErrorKind.ObjectNotFound)
        {
            // A missing object reads as an empty file with no version, so the first mark creates
            // the object.
            return (new TableStatusFile(), null);
        }
    }

    /// <summary>Текущее состояние столов отдела.</summary>
    public async Task<TableStatusFile> ReadAsync(string locationId, CancellationToken ct = default)
    {
        var key = await KeyAsync(locationId, ct).ConfigureAwait(false);
        return (await SnapshotAsync(key, ct).ConfigureAwait(false)).File;
    }

    /// <summary>
    /// Применяет отметку стола (<paramref name="codeId"/>, <paramref name="status"/>,
    /// <paramref name="paidAt"/>) к текущему состоянию и записывает результат CAS-циклом.
    /// </summary>
    public async Task<TableStatusFile> MarkAsync(string locationId, string? codeId,
        TableMarkStatus? status, long? paidAt, CancellationToken ct = default)
    {
        var key = await KeyAsync(locationId, ct).ConfigureAwait(false);
        var bucket = _sessions.Brand.DataBucket;
        // Each attempt rereads the object and reapplies the mark to the newest state, so a
        // concurrent writer's change is kept rather than overwritten. Now() is also taken again
        // per attempt.
        for (var attempt = 0; attempt < CasAttempts; attempt++)
        {
            var (file, etag) = await SnapshotAsync(key, ct).ConfigureAwait(false);
            var next = TableHousekeepingLogic.Apply(file, codeId, status, paidAt, Now());
            var body = TableHousekeepingLogic.Encode(next);
            // Without conditional writes there is no version to compare, so the write happens once
            // and the last writer wins.
            if (_s3 is not IS3ConditionalStoring conditional)
            {
                await _s3.UploadTextAsync(bucket, key, body, ct).ConfigureAwait(false);
                return next;
            }
            try
            {
                await conditional.UploadTextConditionalAsync(bucket, key, body, etag, ct).ConfigureAwait(false);
                return next;
            }
            catch (S3PreconditionFailedException)
            {
                // гонка за объект — перечитать и повторить
            }
        }
        // Reached only after CasAttempts (5) conflicts in a row. Other storage errors leave the
        // loop unchanged.
        throw new IOException($"table-status: гонка записи не разрешилась за {CasAttempts} попыток ({key})");
    }
}
