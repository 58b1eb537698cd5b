/*
 * Reads and changes the owner's login codes, which are device codes and admin codes stored as
 * entries in codes.json with optional per-code details files. LoginCodesCodec parses codes.json
 * merged with details into sorted items and builds the JSON values for new codes.
 * LoginCodesRepository loads the index, fetches the details files in parallel and parses again.
 * For each change it checks access, allocates an id through the client-codes repository and
 * submits a signal payload through PutAsync. Creation sends one new entry as the change set;
 * deletion sends an empty change set plus the id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Business.Codes;
using Garvora.Business.Data;
using Garvora.Core.Models;
using Garvora.Core.Signal;

namespace Garvora.Business.Devices;

/// Коды входа владельца в codes.json: коды устройств и admin-коды.
/// Запись идёт сигнал-файлом через тот же формат, что и у клиентских кодов.
public static class LoginCodesCodec
{
    /// Ключи прав в codes.json — фиксированный порядок для переключателей и сериализации.
    public static readonly IReadOnlyList<string> AllPermissions =
        ["changeAvailability", "changePrice", "editMenu", "editLocations",
         "viewOrders", "manageOrders", "manageStopStatus"];

    public static string DetailsKey(string sub, string id) => $"users/{sub}/codes/{id}.json";

    /// Разбор codes.json с подмешиванием details-файлов (поля details имеют
    /// приоритет). Коды устройств видны всегда, admin-коды — только с
    /// locationId «admin» или при seeAllAdmin; прочие типы пропускаются.
    /// Требование PIN берётся только из details. Сортировка: sortOrder, затем createdAt.
    public static IReadOnlyList<LoginCodeItem> Parse(
        JsonObject? codes, IReadOnlyDictionary<string, JsonObject>? details = null,
        bool seeAllAdmin = false)
    {
        // A missing or unparsable codes.json gives an empty list rather than an error.
        if (codes is null) return Array.Empty<LoginCodeItem>();
        var list = new List<LoginCodeItem>();
        foreach (var (id, node) in codes)
        {
            if (node is not JsonObject o) continue;
            // An Admin entry fails the guard when the caller cannot see all admin codes and its
            // locationId is not "admin"; it then falls to the null arm and is dropped along with
            // unknown types.
            var kind = ConnectJson.S(o, "type") switch
            {
                "Device" => LoginCodeKind.Device,
                "Admin" when seeAllAdmin || ConnectJson.S(o, "locationId") == "admin"
                    => LoginCodeKind.Admin,
                _ => (LoginCodeKind?)null,
            };
            if (kind is null) continue;
            var d = details?.GetValueOrDefault(id);
            // A details value wins whenever it reads as non-null; a details file without that key
            // leaves the codes.json value in place.
            string? Alt(string k) => (d is null ? null : ConnectJson.S(d, k)) ?? ConnectJson.S(o, k);
            // Locations come from details when it has that key, else from codes.json; a non-array
            // value becomes an empty list, and null or empty strings are removed.
            var locs = (AltJsonArrNode(d, o, "locations") as JsonArray ?? new JsonArray())
                .Select(Wire.Str).Where(s => !string.IsNullOrEmpty(s)).Select(s => s!).ToList();
            var pin = Alt("pinCode");
            // reqPin stays null without a details file, and only an explicit false disables the
            // PIN; so a code with a pinCode and no details still counts as requiring it.
            bool? reqPin = d is null ? null : Wire.BoolN(d, "requirePin");
            list.Add(new LoginCodeItem(
                id, kind.Value,
                Alt("name") ?? id,
                Alt("createdAt"),
                kind.Value == LoginCodeKind.Device ? Alt("targetPage") : null,
                locs,
                Alt("expiresAt"),
                !string.IsNullOrEmpty(pin) && reqPin != false,
                Wire.Int(o, "sortOrder")));
        }
        return list.OrderBy(c => c.SortOrder ?? int.MaxValue)
            .ThenBy(c => c.CreatedAt ?? "\uFFFF", StringComparer.Ordinal).ToList();

        // A key that is absent or JSON null in details falls back to the codes.json node.
        JsonNode? AltJsonArrNode(JsonObject? a, JsonObject b, string k) => a?[k] ?? b[k];
    }

    /// Запись кода устройства: первая точка — locationId, права — только
    /// выбранные и допустимые для целевой страницы, fullAccess = false;
    /// PIN необязателен.
    public static JsonObject DeviceValue(NewDeviceCode c, string createdAtIso)
    {
        var obj = new JsonObject { ["name"] = c.Name, ["type"] = "Device",
            ["createdAt"] = createdAtIso };
        // The first selected location doubles as locationId; with no locations, both locationId
        // and locations are omitted.
        if (c.Locations.Count > 0) obj["locationId"] = c.Locations[0];
        if (c.ExpiresAtIso is not null) obj["expiresAt"] = c.ExpiresAtIso;
        obj["targetPage"] = c.Target.Wire;
        obj["restrictNavigation"] = false;
        if (c.Locations.Count > 0) obj["locations"] = Wire.StrArr(c.Locations);
        var perms = new JsonObject { ["fullAccess"] = false };
        // Every key in AllPermissions is written: it is true only when the user picked it and the
        // target page allows it, and false otherwise.
        foreach (var p in AllPermissions)
            perms[p] = c.Permissions.Contains(p) && c.Target.PermissionKeys.Contains(p);
        obj["permissions"] = perms;
        // requirePin and pinCode move together, so an empty PIN writes requirePin false and no
        // pinCode.
        obj["requirePin"] = !string.IsNullOrEmpty(c.Pin);
        if (!string.IsNullOrEmpty(c.Pin)) obj["pinCode"] = c.Pin;
        obj["isActive"] = true;
        obj["usageCount"] = 0;
        obj["status"] = "active";
        return obj;
    }

    /// Запись admin-кода: locationId «admin», PIN — если задан.
    public static JsonObject AdminValue(string name, string pin, string createdAtIso)
    {
        var obj = new JsonObject { ["name"] = name, ["locationId"] = "admin", ["type"] = "Admin" };
        if (!string.IsNullOrEmpty(pin)) obj["pinCode"] = pin;
        obj["createdAt"] = createdAtIso;
        obj["isActive"] = true;
        obj["status"] = "active";
        return obj;
    }

    /// <summary>
    /// Device PINs must be 4 to 10 ASCII digits and admin PINs exactly 4; non-ASCII digit
    /// characters are rejected.
    /// </summary>
    public static bool ValidDevicePin(string pin) => pin.Length is >= 4 and <= 10 && pin.All(char.IsAsciiDigit);
    public static bool ValidAdminPin(string pin) => pin.Length == 4 && pin.All(char.IsAsciiDigit);

    /// Срок действия: now + days при положительном числе дней, иначе без срока.
    public static string? ExpiresAt(int? days, DateTimeOffset now) =>
        days is > 0 ? Wire.Iso(now.AddDays(days.Value)) : null;
}

/// Чтение и изменение кодов входа владельца.
public sealed class LoginCodesRepository
{
    private readonly BusinessEnv _env;
    private readonly ClientCodesRepository _clientCodes;
    /// <summary>
    /// Decides whether the current session may manage login codes; it is queried before every
    /// mutation.
    /// </summary>
    private readonly Func<CancellationToken, Task<LoginCodesAccess>> _access;

    public LoginCodesRepository(BusinessEnv env, ClientCodesRepository clientCodes,
        Func<CancellationToken, Task<LoginCodesAccess>> access)
    { _env = env; _clientCodes = clientCodes; _access = access; }

    public Task<LoginCodesAccess> AccessAsync(CancellationToken ct = default) => _access(ct);

    public async Task<IReadOnlyList<LoginCodeItem>> LoadAsync(CancellationToken ct = default)
    {
        var sub = await _env.OwnerIdAsync(ct).ConfigureAwait(false);
        var codes = BusinessEnv.ParseObject(
            await _env.ReadOrNullAsync(ClientCodesCodec.CodesKey(sub), ct).ConfigureAwait(false));
        var seeAll = await SeeAllAdminAsync(ct).ConfigureAwait(false);
        // This first pass without details only provides the ids whose details files should be
        // fetched; the returned list comes from the second Parse.
        var items = LoginCodesCodec.Parse(codes, null, seeAll);
        // details читаются параллельно; битый или отсутствующий файл пропускается.
        var details = new Dictionary<string, JsonObject>();
        await Task.WhenAll(items.Select(async c =>
        {
            try
            {
                var d = BusinessEnv.ParseObject(
                    await _env.ReadOrNullAsync(LoginCodesCodec.DetailsKey(sub, c.Id), ct).ConfigureAwait(false));
                // The lock guards the shared dictionary because the parallel lambdas can finish
                // concurrently; a null parse result leaves that code without details.
                if (d is not null) lock (details) details[c.Id] = d;
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { }
        })).ConfigureAwait(false);
        return LoginCodesCodec.Parse(codes, details, seeAll);
    }

    public async Task<(string Id, SignalResult Result)> CreateDeviceAsync(
        NewDeviceCode c, IReadOnlySet<string> existing, CancellationToken ct = default)
    {
        // Access is checked first, so a denied session performs no reads, id allocation or writes.
        await EnsureAllowedAsync(ct).ConfigureAwait(false);
        var sub = await _env.OwnerIdAsync(ct).ConfigureAwait(false);
        // Taken merges the ids the caller already knows with the ids in the cached codes.json, so
        // the generator can avoid collisions with either.
        var id = await _clientCodes.GenerateCodeIdAsync(sub, Taken(sub, existing), ct).ConfigureAwait(false);
        var result = await WriteSignalAsync(sub,
            new JsonObject { [id] = LoginCodesCodec.DeviceValue(c, _env.NowIso()) },
            Array.Empty<string>(), ct).ConfigureAwait(false);
        return (id, result);
    }

    public async Task<(string Id, SignalResult Result)> CreateAdminAsync(
        string name, string pin, IReadOnlySet<string> existing, CancellationToken ct = default)
    {
        await EnsureAllowedAsync(ct).ConfigureAwait(false);
        var sub = await _env.OwnerIdAsync(ct).ConfigureAwait(false);
        var id = await _clientCodes.GenerateCodeIdAsync(sub, Taken(sub, existing), ct).ConfigureAwait(false);
        var result = await WriteSignalAsync(sub,
            new JsonObject { [id] = LoginCodesCodec.AdminValue(name, pin, _env.NowIso()) },
            Array.Empty<string>(), ct).ConfigureAwait(false);
        return (id, result);
    }

    /// Удаление: пустые изменения и id в списке удалений.
    public async Task<SignalResult> DeleteAsync(string id, CancellationToken ct = default)
    {
        await EnsureAllowedAsync(ct).ConfigureAwait(false);
        var sub = await _env.OwnerIdAsync(ct).ConfigureAwait(false);
        return await WriteSignalAsync(sub, new JsonObject(), [id], ct).ConfigureAwait(false);
    }

    /// Занятые id = из кэша codes.json ∪ загруженные страницей; регистр не различается.
    private HashSet<string> Taken(string sub, IReadOnlySet<string> existing)
    {
        // The comparer ignores case, so "AB12" and "ab12" count as the same taken id.
        var set = new HashSet<string>(existing, StringComparer.OrdinalIgnoreCase);
        set.UnionWith(ClientCodesCodec.AllIds(
            _env.Storage.PeekText(_env.DataBucket, ClientCodesCodec.CodesKey(sub))));
        return set;
    }

    private async Task EnsureAllowedAsync(CancellationToken ct)
    {
        if (await _access(ct).ConfigureAwait(false) != LoginCodesAccess.Allowed)
            throw new InvalidOperationException("codes.json: коды входа ведёт только владелец сессией не по коду");
    }

    /// Пользователи служебного домена видят все admin-коды.
    private async Task<bool> SeeAllAdminAsync(CancellationToken ct)
    {
        try
        {
            // A null email or any lookup failure other than cancellation yields false, so admin
            // visibility falls back to the locationId filter in Parse.
            return (await _env.Sessions.CurrentEmailAsync(ct).ConfigureAwait(false))
                ?.EndsWith("@vendor.example", StringComparison.OrdinalIgnoreCase) == true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { return false; }
    }

    private Task<SignalResult> WriteSignalAsync(string sub, JsonObject changes,
        IReadOnlyList<string> deletions, CancellationToken ct)
    {
        var ms = _env.NowMs();
        // rnd joins the millisecond time with 7 random characters, for example "5000-k3x9a0q"; it
        // names the signal file and is also passed into the payload.
        var rnd = $"{ms}-{RandomLower(7)}";
        var payload = ClientCodesCodec.BuildSignalPayload(changes, deletions, ms, rnd, _env.NowIso());
        return _env.PutAsync(ClientCodesCodec.SignalPath(sub, rnd), payload, "codes.update", "codes", ct);
    }

    /// Случайная строка из строчных латинских букв и цифр.
    private static string RandomLower(int n) =>
        string.Create(n, 0, static (s, _) =>
        {
            // Each character is drawn uniformly from the 36 digits and lowercase letters using the
            // cryptographic random number generator.
            for (var i = 0; i < s.Length; i++)
                s[i] = "0123456789abcdefghijklmnopqrstuvwxyz"[RandomNumberGenerator.GetInt32(36)];
        });
}
