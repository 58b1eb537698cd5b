using System.Text.Json.Nodes;
using Garvora.Auth.Account;
using Garvora.Business.Common;
using Garvora.Business.Locations;

namespace Garvora.Business.Account;

/// <summary>
/// Чистые правила первого запуска совета владельца: что писать в первый выбор компании
/// и как по уже сохранённой карточке выбрать экран. Ни сетевых, ни UI-зависимостей —
/// юнит-тестируется без инфраструктуры.
/// </summary>
public static class AccountSetup
{
    /// <summary>
    /// The sets compare ordinally, so ModeFor trims and lower-cases the input first; " Cafe "
    /// matches "cafe".
    /// </summary>
    private static readonly HashSet<string> Food = new(StringComparer.Ordinal)
        { "restaurant", "cafe", "bar", "fastfood", "canteen" };
    private static readonly HashSet<string> Booking = new(StringComparer.Ordinal)
        { "beauty", "booking_services" };
    private static readonly HashSet<string> Trade = new(StringComparer.Ordinal)
        { "retail", "ecommerce", "pickup_point" };

    /// <summary>
    /// Экран панели по типу точки:
    /// еда — ресторанный экран, запись — салон, торговля — магазин.
    /// Неизвестный или пустой тип — <c>null</c>.
    /// </summary>
    public static AdminMode? ModeFor(string? businessType)
    {
        var t = businessType?.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(t))
        {
            return null;
        }

        if (Food.Contains(t))
        {
            return AdminMode.Restaurant;
        }

        if (Booking.Contains(t))
        {
            return AdminMode.Salon;
        }

        return Trade.Contains(t) ? AdminMode.Shop : null;
    }

    /// <summary>
    /// Совет по компании спрашивает только владельца без единой точки, проверив список
    /// до конца: иначе задержанный ответ сервера второй
    /// раз открыл бы мастер поверх живых данных.
    /// </summary>
    public static bool ShouldCheckCompany(bool isOwner, bool locationsLoading,
                                          bool locationsFailed, int locationsCount) =>
        isOwner && !locationsLoading && !locationsFailed && locationsCount == 0;

    /// <summary>
    /// <c>businessType</c> из тела записи карточки.
    /// </summary>
    public static string? PatchBusinessType(JsonObject? profilePatch) =>
        Str(profilePatch, "businessType");

    /// <summary>
    /// Точки, записанные одной записью карточки. Тип каждой точки — её собственный
    /// или общий в карточке.
    /// </summary>
    public static IReadOnlyList<LocationInfo> PatchLocations(JsonObject? profilePatch)
    {
        // A missing or non-array locations field yields an empty list, not an error.
        if (profilePatch?["locations"] is not JsonArray arr)
        {
            return Array.Empty<LocationInfo>();
        }

        var fallbackType = PatchBusinessType(profilePatch);
        var list = new List<LocationInfo>();
        foreach (var node in arr)
        {
            if (node is not JsonObject o)
            {
                continue;
            }

            // locationId takes precedence over id. Entries with neither, and non-object entries,
            // are skipped.
            var id = Str(o, "locationId") ?? Str(o, "id");
            if (id == null)
            {
                continue;
            }

            // The name falls back to the id, the code is the upper-cased id, and every parsed location
            // is marked active.
            list.Add(new LocationInfo(
                Id: id,
                DisplayName: Str(o, "name") ?? id,
                S3Prefix: id.ToUpperInvariant(),
                Currency: Str(o, "currency") ?? "",
                Timezone: Str(o, "timezone"),
                Active: true,
                BusinessType: Str(o, "businessType") ?? fallbackType));
        }

        return list;
    }

    /// <summary>
    /// Экран панели сразу после регистрации: тип точки, по которой вошли, — иначе
    /// первой. Нет типа у точки — решает карточка, неизвестный её тип — <c>null</c>.
    /// </summary>
    public static AdminMode? ModeAfterSignup(BootstrapReply.Completed? result)
    {
        if (result == null)
        {
            return null;
        }

        var locations = PatchLocations(result.ProfilePatch);
        // The location signed into is matched by id; if none matches, the first parsed one is
        // used.
        var entered = locations.FirstOrDefault(l => l.Id == result.LocationId) ?? locations.FirstOrDefault();
        // A location whose own type is missing or unknown also falls back to the card's
        // businessType.
        return ModeFor(entered?.BusinessType) ?? ModeFor(PatchBusinessType(result.ProfilePatch));
    }

    /// <summary>
    /// Only string values count. They are trimmed, and blank strings become null.
    /// </summary>
    private static string? Str(JsonObject? o, string key) =>
        o?[key] is JsonValue v && v.TryGetValue<string>(out var s) ? (s.Trim() is var t && t.Length > 0 ? t : null) : null;
}
