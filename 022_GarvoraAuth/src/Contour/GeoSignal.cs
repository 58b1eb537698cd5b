using Garvora.Auth.Net;
using Garvora.Core.Net;

using System.Globalization;

namespace Garvora.Auth.Contour;

/// One ecosystem signal: the backend's GET /consent/geo country, best-effort and bounded to 1.5 s.
public static class GeoCountry
{
    public const string Url = "https://cdn.vendor.example/consent/geo";

    public static async Task<string?> FetchAsync(AuthHttp http, CancellationToken ct = default)
    {
        try
        {
            // The 1.5 s limit bounds how long a slow endpoint can delay resolution. A non-success
            // response yields null.
            var r = await http.GetAsync(Url, null, ct, TimeSpan.FromMilliseconds(1500.0)).ConfigureAwait(false);
            return r.IsSuccess ? JsonRead.NonBlank(r.Json, "country")?.Trim() : null;
        }
        catch (Exception e) when (!(e is OperationCanceledException) || !ct.IsCancellationRequested)
        {
            return null;
        }
    }
}

/// An OS-region ecosystem signal — no network, reads CurrentRegion's country code.
public static class RegionCountry
{
    public static string? Current()
    {
        try
        {
            var c = RegionInfo.CurrentRegion.TwoLetterISORegionName;
            // "IV" is the invariant region's code and is treated as unknown, as is any code that
            // is not exactly two characters.
            return (c is not null && c.Length == 2 && c != "IV") ? c.ToUpperInvariant() : null;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }
}

/// A timezone-implied ecosystem signal: RU when the local zone is one of Russia's IANA zones or a
/// Windows zone that converts to one.
public static class TzCountry
{
    private const string Ru = "RU";
    private static readonly HashSet<string> RuZones = new HashSet<string>
    {
        // Europe.
        "Europe/Moscow", "Europe/Kaliningrad", "Europe/Samara", "Europe/Volgograd",
        "Europe/Saratov", "Europe/Astrakhan", "Europe/Ulyanovsk", "Europe/Kirov",
        // Asia.
        "Asia/Yekaterinburg", "Asia/Omsk", "Asia/Novosibirsk", "Asia/Barnaul",
        "Asia/Tomsk", "Asia/Novokuznetsk", "Asia/Krasnoyarsk", "Asia/Irkutsk",
        "Asia/Chita", "Asia/Yakutsk", "Asia/Khandyga", "Asia/Vladivostok",
        "Asia/Ust-Nera", "Asia/Magadan", "Asia/Sakhalin", "Asia/Srednekolymsk",
        "Asia/Kamchatka", "Asia/Anadyr",
    };

    public static string? Current()
    {
        return Of(TimeZoneInfo.Local.Id);
    }

    public static string? Of(string zoneId)
    {
        if (string.IsNullOrWhiteSpace(zoneId))
        {
            return null;
        }
        if (RuZones.Contains(zoneId))
        {
            return Ru;
        }
        // Ids not in the set are treated as Windows ids and converted to IANA before a second
        // check. An unconvertible id yields null.
        if (!TimeZoneInfo.TryConvertWindowsIdToIanaId(zoneId, out var iana) || !RuZones.Contains(iana))
        {
            return null;
        }
        return Ru;
    }
}
