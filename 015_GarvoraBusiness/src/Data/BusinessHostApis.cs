using System.Text.Json.Nodes;
using Garvora.Business.Analytics;
using Garvora.Business.Menu;
using Garvora.Business.Yc;
using Garvora.Core.Storage;

namespace Garvora.Business.Data;

/// <summary>
/// The host seams that the back office's classes call and only the app supplies, over one
/// <see cref="BusinessEnv"/>: the dish canon and its writes for membership and option stops
/// (<see cref="MenuRepository"/>), stored YC documents in the data bucket with their ETags, and
/// database objects through the transport's download.
/// </summary>
public sealed class BusinessHostApis(BusinessEnv env) : IMembershipApi, IOptionStopApi, IYcDocIo
{
    private readonly MenuRepository _menu = new(env);

    /// <summary>The finance and customers databases, downloaded through the transport.</summary>
    public DbObjectReader DbReader => (bucket, key, ct) => env.Transport.GetBytesAsync(bucket, key, ct);

    public Task<EditableDish> LoadDishAsync(string itemId, CancellationToken ct = default) => _menu.LoadDishAsync(itemId, null, ct);

    public async Task<bool> WriteDeltaAsync(string categoryId, string itemId, JsonObject delta, CancellationToken ct = default) =>
        (await _menu.UpdateDishDeltaAsync(categoryId, itemId, delta, ct).ConfigureAwait(false)).Success;

    public async Task<bool> WriteFullAsync(string categoryId, string itemId, JsonObject menuItem, CancellationToken ct = default) =>
        (await _menu.UpdateDishFullAsync(categoryId, itemId, menuItem, ct).ConfigureAwait(false)).Success;

    public string NowIso() => env.NowIso();

    public async Task<JsonObject?> LoadCanonAsync(string itemId, CancellationToken ct = default) =>
        BusinessEnv.ParseObject(await env.ReadOrNullAsync(MenuRepository.DishKey((await env.OwnerIdAsync(ct).ConfigureAwait(false))!, itemId), ct)
            .ConfigureAwait(false));

    public async Task<YcDoc?> ReadAsync(string key, CancellationToken ct = default)
    {
        if (env.Storage is not IS3ConditionalStoring cas)
            return await env.ReadOrNullAsync(key, ct).ConfigureAwait(false) is { } text ? new YcDoc(text, "") : null;
        try
        {
            var (body, etag) = await cas.DownloadTextWithEtagAsync(env.DataBucket, key, ct).ConfigureAwait(false);
            return new YcDoc(body, etag ?? "");
        }
        catch (Exception e) when (e is not OperationCanceledException && StorageReadFailures.Classify(e) == StorageReadFailure.NotFound)
        {
            return null;
        }
    }

    public async Task WriteAsync(string key, string body, string? ifMatch = null, bool ifAbsent = false, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(ifMatch) && !ifAbsent)
        {
            await env.Storage.UploadTextAsync(env.DataBucket, key, body, ct).ConfigureAwait(false);
            return;
        }
        if (env.Storage is not IS3ConditionalStoring cas) throw new YcConditionUnsupportedException(key);
        try
        {
            if (!await cas.UploadTextConditionalAsync(env.DataBucket, key, body, ifAbsent ? null : ifMatch, ct).ConfigureAwait(false))
                throw new YcConditionUnsupportedException(key);
        }
        catch (S3PreconditionFailedException) { throw new YcPreconditionFailedException(key); }
    }

    /// <summary>The bucket storage offers no delete; a document is removed by its owner's web tools.</summary>
    public Task DeleteAsync(string key, CancellationToken ct = default) =>
        throw new NotSupportedException("the data bucket storage has no delete: " + key);
}
