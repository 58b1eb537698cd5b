/*
 * Returns "RU" when a time zone id is one of the listed Russian IANA zones, either as given or
 * after converting a Windows id to IANA; otherwise it returns null.
 */
namespace Garvora.Auth.Contour;

public static class TzCountry
{
    private const string Ru = "RU";

    public static string? Current() => Of(TimeZoneInfo.Local.Id);

    public static string? Of(string zoneId)
    {
        if (string.IsNullOrWhiteSpace(zoneId)) return null;
        if (RuZones.Contains(zoneId)) return Ru;
        // For example, the Windows id "Russian Standard Time" converts to "Europe/Moscow" and
        // yields "RU".
        return TimeZoneInfo.TryConvertWindowsIdToIanaId(zoneId, out var iana) && RuZones.Contains(iana) ? Ru : null;
    }

    /// <summary>
    /// Ordinal comparison makes matching case-sensitive.
    /// </summary>
    private static readonly HashSet<string> RuZones = new(StringComparer.Ordinal)
    {
        "Europe/Moscow", "Europe/Kaliningrad", "Europe/Samara", "Europe/Volgograd", "Europe/Saratov",
        "Europe/Astrakhan", "Europe/Ulyanovsk", "Europe/Kirov",
        "Asia/Yekaterinburg", "Asia/Omsk", "Asia/Novosibirsk", "Asia/Barnaul", "Asia/Tomsk",
        "Asia/Novokuznetsk", "Asia/Krasnoyarsk", "Asia/Irkutsk", "Asia/Chita", "Asia/Yakutsk",
        "Asia/Khandyga", "Asia/Vladivostok", "Asia/Ust-Nera", "Asia/Magadan", "Asia/Sakhalin",
        "Asia/Srednekolymsk", "Asia/Kamchatka", "Asia/Anadyr",
    };
}
