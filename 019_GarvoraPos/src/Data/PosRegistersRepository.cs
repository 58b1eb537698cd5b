using System.IO;
using System.Text.Json.Nodes;
using Garvora.Core.Session;
using Garvora.Core.Storage;
using Garvora.Core.Support;

namespace Garvora.Pos.Data;

/// <summary>
/// Реестр касс точки в хранилище (ключ — <see cref="PosRegisterControl.Path"/> по владельцу и точке):
/// чтение снимка и RMW с условной записью по <c>eTag</c> снимка. Мутация — домен
/// <see cref="PosRegisterControl"/>.
/// </summary>
public sealed class PosRegistersRepository : IPosRegistersStore
{
    /// <summary>
    /// Each attempt takes a fresh snapshot. After four lost races, MutateAsync throws IOException.
    /// </summary>
    private const int CasAttempts = 4;

    private readonly IS3Storing _s3;
    private readonly ISessionProviding _sessions;
    private readonly System.TimeProvider? _time;

    public PosRegistersRepository(IS3Storing s3, ISessionProviding sessions, System.TimeProvider? time = null)
    {
        _s3 = s3;
        _sessions = sessions;
        _time = time;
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

            // Storage without conditional writes yields a null etag. The write further down is
            // then unconditional and is never retried.
            if (_s3 is IS3ConditionalStoring store)
            {
                (text, etag) = await store.DownloadTextWithEtagAsync(bucket, key, ct).ConfigureAwait(false);
            }
            else
            {
                text = await _s3.DownloadTextAsync(bucket, key, ct).ConfigureAwait(false);
                etag = null;
            }

            return (PosRegisterControl.Parse(text), etag);
        }
        catch (GarvoraCoreException e) when (e.Kind == CoreErrorKind.NotFound)
        {
            // A missing record is treated as an empty one, not a failure. Callers then mutate
            // from an empty control.
            return (PosRegisterControl.Empty(), null);
        }
    }

    public async Task<JsonObject> ReadAsync(string locationId, CancellationToken ct = default)
    {
        var key = await KeyAsync(locationId, ct).ConfigureAwait(false);

        return (await SnapshotAsync(key, ct).ConfigureAwait(false)).Doc;
    }

    /// <summary>
    /// Снимок → <paramref name="fn"/> → условная запись (<c>If-Match</c>), до
    /// <see cref="CasAttempts"/> раз, каждый раз с нового снимка.
    /// </summary>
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

            // Reference equality is the no-change signal. If fn hands back the same instance,
            // nothing is written and no new timestamp is stamped.
            if (next == doc)
            {
                return doc;
            }

            // The write timestamp is taken per attempt, in round-trip ISO 8601 form.
            var text = PosRegisterControl.Encode(next, (_time ?? System.TimeProvider.System).GetUtcNow().ToString("O"));

            if (_s3 is not IS3ConditionalStoring store)
            {
                await _s3.UploadTextAsync(bucket, key, text, ct).ConfigureAwait(false);

                return next;
            }

            try
            {
                // The etag belongs to this attempt's own snapshot. A precondition failure means
                // another writer got in first, so the loop re-reads and reapplies fn.
                await store.UploadTextConditionalAsync(bucket, key, text, etag, ct).ConfigureAwait(false);

                return next;
            }
            catch (S3PreconditionFailedException)
            {
                // объект сменился — заново со свежим снимком
            }
        }

        // Reached only when every attempt lost the race.
        throw new System.IO.IOException($"pos-registers: гонка записи не разрешилась за {CasAttempts} попыток ({key})");
    }
}
