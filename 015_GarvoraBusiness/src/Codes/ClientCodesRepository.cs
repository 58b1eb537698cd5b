/*
 * Reads the owner's client codes for display and writes changes to them as separate signal files.
 * LoadAsync follows stale-while-revalidate: it emits a cache snapshot when one exists, then
 * resolves which locations the current user may see. It then emits a network snapshot, or the
 * cached data with a classified failure when the read fails. Every write funnels through
 * WriteSignalAsync, which refuses non-Client entries and stores one payload under a fresh change
 * id. Notice carries the staff-location state found by the last load.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Garvora.Business.Data;
using Garvora.Core.Models;
using Garvora.Core.Storage;
using Garvora.Core.Staff;

namespace Garvora.Business.Codes;
public sealed class ClientCodesRepository
{
    private readonly BusinessEnv Env;
    private readonly IStaffLocationScope? Scope;
    /// <summary>
    /// LoadAsync sets this after awaits and callers read it through Notice. Volatile makes each
    /// write visible to readers on other threads.
    /// </summary>
    private volatile StaffLocationsEmpty _notice;

    public ClientCodesRepository(BusinessEnv env, IStaffLocationScope? scope = null)
    { Env = env; Scope = scope; }

    public StaffLocationsEmpty Notice => _notice;

    /// <summary>SWR: stale из кэша → обёртка видимости → fresh. Догружает userprofile.json только ради
    /// названий точек — как в SPA, чтобы stale/fresh снимки показывали одинаково.</summary>
    public async Task LoadAsync(Action<Snapshot<IReadOnlyList<ClientCode>>> emit, CancellationToken ct = default)
    {
        var sub = await Env.OwnerIdAsync(ct).ConfigureAwait(false);
        var codesKey = ClientCodesCodec.CodesKey(sub);
        var profileKey = $"users/{sub}/userprofile.json";
        var staleCodes = Env.Storage.PeekText(Env.DataBucket, codesKey);
        var staleProfile = Env.Storage.PeekText(Env.DataBucket, profileKey);

        StaffLocationAccess? peeked;
        // A failed scope peek only suppresses the early cache snapshot. Cancellation still
        // propagates.
        try { peeked = Scope is null ? StaffLocationAccess.Owner : await Scope.PeekAsync(ct).ConfigureAwait(false); }
        catch (Exception e) when (e is not OperationCanceledException) { peeked = null; }
        // The stale snapshot is emitted only when codes are cached and the peeked access is known.
        if (staleCodes is not null && peeked is not null)
            emit(new Snapshot<IReadOnlyList<ClientCode>>(Visible(ClientCodesCodec.Build(staleCodes, staleProfile), peeked), ReadSource.Cache));

        // Without a scope the user is treated as owner. If the staff scope is unavailable, the
        // notice is set, one empty cache snapshot is emitted and no network read happens. Other
        // resolve errors propagate.
        StaffLocationAccess access;
        try { access = Scope is null ? StaffLocationAccess.Owner : await Scope.ResolveAsync(ct).ConfigureAwait(false); }
        catch (StaffScopeUnavailableException)
        { _notice = StaffLocationsEmpty.Unavailable; emit(new Snapshot<IReadOnlyList<ClientCode>>([], ReadSource.Cache)); return; }
        _notice = NoticeOf(access);

        try
        {
            var freshCodes = await Env.ReadOrNullAsync(codesKey, ct).ConfigureAwait(false);
            string? freshProfile;
            // A failed profile read falls back to the cached profile, so the fresh list still
            // shows location names when they were cached.
            try { freshProfile = await Env.ReadOrNullAsync(profileKey, ct).ConfigureAwait(false); }
            catch (Exception e) when (e is not OperationCanceledException) { freshProfile = staleProfile; }
            emit(new Snapshot<IReadOnlyList<ClientCode>>(Visible(ClientCodesCodec.Build(freshCodes, freshProfile), access), ReadSource.Network));
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // A failed codes read re-emits the cached codes together with the classified failure,
            // filtered by the resolved access instead of the peeked one. A null cache gives an
            // empty list.
            emit(new Snapshot<IReadOnlyList<ClientCode>>(Visible(ClientCodesCodec.Build(staleCodes, staleProfile), access), ReadSource.Cache,
                 StorageReadFailures.Classify(e)));
        }
    }

    internal static IReadOnlyList<ClientCode> Visible(IReadOnlyList<ClientCode> codes, StaffLocationAccess access)
        => access.Filter(codes, c => c.LocationId);

    /// <summary>
    /// Returns NotAssigned only for a staff user with zero allowed locations. Owners, and staff
    /// with any location, get None.
    /// </summary>
    internal static StaffLocationsEmpty NoticeOf(StaffLocationAccess access)
        => access is { IsStaff: true, Allowed: { Count: 0 } }
            ? StaffLocationsEmpty.NotAssigned : StaffLocationsEmpty.None;

    /// <summary>Создать код (→signal codes.update поэнтри). id проверяется против логической вьюшки
    /// codes.json и глобально (check-code). Поля БЕЗ customMenu/deliveryOverride;
    /// "удалено" = отсутствие полей (никаких null).</summary>
    public async Task<(string Id, SignalResult Signal)> CreateCodeAsync(
        string name, string locationId, int sortOrder,
        bool serviceFeeEnabled, double serviceFeeValue, string serviceFeeType, bool menuLanguagesEnabled,
        IReadOnlySet<string> existingIds, CancellationToken ct = default)
    {
        var sub = await Env.OwnerIdAsync(ct).ConfigureAwait(false);
        // The set is case-insensitive, so a candidate that differs from an existing id only in
        // case counts as taken. Ids of every entry in the cached codes.json, Client or not, are
        // added as well.
        var taken = new HashSet<string>(existingIds, StringComparer.OrdinalIgnoreCase);
        taken.UnionWith(ClientCodesCodec.AllIds(Env.Storage.PeekText(Env.DataBucket, ClientCodesCodec.CodesKey(sub))));
        var id = await GenerateCodeIdAsync(sub, taken, ct).ConfigureAwait(false);
        var value = ClientCodesCodec.NewCodeValue(name, locationId, sortOrder, Env.NowIso(),
            serviceFeeEnabled, serviceFeeValue, serviceFeeType, menuLanguagesEnabled);
        // The new entry is the only change, and the signal carries no deletions.
        var r = await WriteSignalAsync(sub, new JsonObject { [id] = value }, [], ct).ConfigureAwait(false);
        return (id, r);
    }

    public async Task<SignalResult> UpdateCodeAsync(ClientCode code, string name, string locationId,
        bool serviceFeeEnabled, double serviceFeeValue, string serviceFeeType, bool menuLanguagesEnabled,
        CancellationToken ct = default)
    {
        var sub = await Env.OwnerIdAsync(ct).ConfigureAwait(false);
        // The code's current location is passed as the previous one, so the merged value records
        // it when the new location differs.
        var value = ClientCodesCodec.MergedCodeValue(code.Raw, code.LocationId, name, locationId,
            serviceFeeEnabled, serviceFeeValue, serviceFeeType, menuLanguagesEnabled);
        return await WriteSignalAsync(sub, new JsonObject { [code.Id] = value }, [], ct).ConfigureAwait(false);
    }

    public async Task<SignalResult> DeleteCodeAsync(string codeId, CancellationToken ct = default)
    {
        var sub = await Env.OwnerIdAsync(ct).ConfigureAwait(false);
        // A deletion is sent as an empty changes object with the id listed in deletions.
        return await WriteSignalAsync(sub, new JsonObject(), [codeId], ct).ConfigureAwait(false);
    }

    public async Task<SignalResult> ReorderAsync(IReadOnlyList<ClientCode> ordered, CancellationToken ct = default)
    {
        var sub = await Env.OwnerIdAsync(ct).ConfigureAwait(false);
        return await WriteSignalAsync(sub, ClientCodesCodec.ReorderChanges(ordered), [], ct).ConfigureAwait(false);
    }

    private Task<SignalResult> WriteSignalAsync(string sub, JsonObject changes, IReadOnlyList<string> deletions,
                                                CancellationToken ct)
    {
        // The check runs before any timestamp or id is made, so a rejected write puts nothing into
        // storage.
        if (!ClientCodesCodec.OnlyClientChanges(changes))
            throw new InvalidOperationException("codes.json: приложение пишет только коды type:Client");
        var ts = Env.NowMs();
        // The change id is the millisecond timestamp, a dash, then seven lowercase base36
        // characters. The same id names the signal file and fills changeIds.
        var changeId = $"{ts}-{RandomLower(7)}";
        var payload = ClientCodesCodec.BuildSignalPayload(changes, deletions, ts, changeId, Env.NowIso());
        return Env.PutAsync(ClientCodesCodec.SignalPath(sub, changeId), payload, "codes.update", "codes", ct);
    }

    /// <summary>До 10 попыток генерации (логическая + глобальная) → иначе 4 случайных base36.</summary>
    public async Task<string> GenerateCodeIdAsync(string sub, IReadOnlySet<string> existing, CancellationToken ct = default)
    {
        for (int attempt = 0; attempt < 10; attempt++)
        {
            // Each attempt hashes a new timestamp, fresh random bytes and the attempt number, so
            // retries give different candidates. A candidate already in existing is skipped
            // without a network call.
            var id = ClientCodesCodec.CandidateId(sub, Env.NowMs(), RandomNumberGenerator.GetBytes(8), attempt);
            if (existing.Contains(id)) continue;
            if (!await ExistsGloballyAsync(id, ct).ConfigureAwait(false)) return id;
        }
        // After ten rejected candidates, the method returns four random uppercase base36
        // characters with no further lookups.
        return string.Create(4, 0, static (s, _) =>
        {
            for (int i = 0; i < 4; i++) s[i] = ClientCodesCodec.Base36[RandomNumberGenerator.GetInt32(36)];
        });
    }

    private async Task<bool> ExistsGloballyAsync(string codeId, CancellationToken ct)
    {
        try
        {
            // Asks the brand API's check-code endpoint whether the candidate is already used
            // anywhere.
            var o = Data.BusinessEnv.ParseObject(await Env.Storage.GetPublicAsync(
                $"{Env.Brand.ApiBase}/check-code?code={codeId}", ct).ConfigureAwait(false));
            // Only a parsed object with exists equal to true counts as taken. An error or any
            // other reply counts as free, so a failed lookup accepts the candidate.
            return o is not null && Wire.BoolN(o, "exists") == true;
        }
        catch (Exception e) when (e is not OperationCanceledException) { return false; }
    }

    /// <summary>
    /// Builds the change-id suffix, drawing each character uniformly from 36 lowercase symbols.
    /// </summary>
    private static string RandomLower(int n) => string.Create(n, 0, static (s, _) =>
    {
        const string chars = "0123456789abcdefghijklmnopqrstuvwxyz";
        for (int i = 0; i < s.Length; i++) s[i] = chars[RandomNumberGenerator.GetInt32(36)];
    });
}
