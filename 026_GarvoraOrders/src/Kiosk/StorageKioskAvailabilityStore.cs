/*
 * Writes per-location stop-list signals for menu items into the owner's data bucket, and decides
 * whether a role may edit the stop-list. SetStopAsync first checks WritableAsync, then resolves
 * the owner and bucket from the account and builds the signal id, path and body through the
 * KioskAvailability helpers. It then puts the JSON into storage. Any failure other than the
 * caller's own cancellation comes back as a classified result instead of being thrown.
 */
using System.Text.Json.Nodes;
using Garvora.Auth.Storage;
using Garvora.Core.Signal;

namespace Garvora.Orders.Kiosk;

/// <summary>
/// Запись stop-list сигналов меню в хранилище владельца.
/// </summary>
public sealed class StorageKioskAvailabilityStore : IKioskAvailabilityStore
{
    private IStorageGateway _storage;
    private IKioskAvailabilityAccount _account;

    private readonly TimeProvider _time;
    public StorageKioskAvailabilityStore(IStorageGateway storage, IKioskAvailabilityAccount account, TimeProvider? time = null)
    { _storage = storage; _account = account; _time = time ?? TimeProvider.System; }

    public async Task<bool> WritableAsync(CancellationToken ct = default)
    {
        // Any account error except cancellation counts as not writable, so SetStopAsync returns
        // Unsupported without attempting a write.
        try { return await _account.IsAwsAsync(ct).ConfigureAwait(false); }
        catch (Exception e) when (e is not OperationCanceledException) { return false; }
    }

    /// <summary>
    /// A null until means the stop has no end, because IsStoplisted treats an empty until as an
    /// open-ended publication.
    /// </summary>
    public Task<KioskAvailabilityWriteResult> SetUnavailableAsync(
        KioskAvailabilityItem item, string locationId, bool unavailable, CancellationToken ct = default)
        => SetStopAsync(item, locationId, unavailable, null, ct);

    public async Task<KioskAvailabilityWriteResult> SetStopAsync(
        KioskAvailabilityItem item, string locationId, bool unavailable, string? until, CancellationToken ct = default)
    {
        // Без записываемого аккаунта — Unsupported ДО записи;
        // после записи ошибка только классифицируется.
        if (!await WritableAsync(ct).ConfigureAwait(false)) return KioskAvailabilityWriteResult.Unsupported.Instance;
        try
        {
            var owner = await _account.OwnerIdAsync(ct).ConfigureAwait(false);
            var data = await _account.DataBucketAsync(ct).ConfigureAwait(false);
            // The chain id is cut from this signal id, taking the text after its first underscore.
            var signalId = SignalFile.SignalId(_time);
            var path = KioskAvailability.SignalPath(owner, signalId);
            var body = KioskAvailability.SignalBody(item.Id, item.CategoryId,
                KioskAvailability.UpdatesFor(locationId, unavailable, until),
                _time.GetUtcNow().ToUnixTimeMilliseconds(), KioskAvailability.ChainIdOf(signalId));
            await _storage.PutTextAsync(data, path, body.ToJsonString(), "application/json", ct).ConfigureAwait(false);
            // Accepted carries the written path, and AfterWrite then moves the pending row to
            // WaitingMenu.
            return new KioskAvailabilityWriteResult.Accepted(path);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception e) { return KioskAvailability.Classify(e); }
    }

    /// <summary>Проверка права на правку stop-list: читает <c>users/{owner}/staff/pos-permissions.json</c>;
    /// любая ошибка чтения или разбора — решение только по роли.</summary>
    public async Task<bool> CanEditAsync(string? role, CancellationToken ct = default)
    {
        JsonObject? perm = null;
        try
        {
            var owner = await _account.OwnerIdAsync(ct).ConfigureAwait(false);
            var data = await _account.DataBucketAsync(ct).ConfigureAwait(false);
            // A JSON value that is not an object yields null, the same as a read error, so CanEdit
            // falls back to the role defaults.
            perm = JsonNode.Parse(await _storage.GetTextAsync(data, "users/" + owner + "/staff/pos-permissions.json", ct).ConfigureAwait(false)) as JsonObject;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception) { perm = null; /* любая ошибка = fallback по роли */ }
        return KioskAvailability.CanEdit(role, perm);
    }
}
