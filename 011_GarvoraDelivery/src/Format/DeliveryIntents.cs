/*
 * Builds navigation, phone and WhatsApp links for a delivery. Coordinates are used whenever both
 * are present; otherwise the escaped address is used. NavCandidates lists the chosen app's deep
 * link and its https fallback first, then the generic navigation URI and the web maps URL.
 */
namespace Garvora.Delivery.Format;

using Garvora.Delivery.Models;

/// <summary>OS navigation-intent URI construction for courier (Google/Waze/Yandex).</summary>
public static class DeliveryIntents
{
    public static string NavUri(double? lat, double? lng, string? address)
        => lat is { } la && lng is { } lo
            ? "google.navigation:q=" + DeliveryFormat.Coord(la) + "," + DeliveryFormat.Coord(lo)
            : "geo:0,0?q=" + Uri.EscapeDataString(address ?? "");

    public static string MapsWebUrl(double? lat, double? lng, string? address)
    {
        var dest = lat is { } la && lng is { } lo
            ? DeliveryFormat.Coord(la) + "," + DeliveryFormat.Coord(lo)
            : Uri.EscapeDataString(address ?? "");
        return "https://www.google.com/maps/dir/?api=1&destination=" + dest + "&travelmode=driving";
    }

    public static IReadOnlyList<string> NavCandidates(double? lat, double? lng, string? address, string navApp = NavApp.Google)
    {
        var list = new List<string>();
        if (lat is { } la && lng is { } lo)
        {
            var la2 = DeliveryFormat.Coord(la);
            var lo2 = DeliveryFormat.Coord(lo);
            switch (navApp)
            {
                case NavApp.Waze:
                    list.Add($"waze://?ll={la2},{lo2}&navigate=yes");
                    list.Add($"https://www.waze.com/ul?ll={la2},{lo2}&navigate=yes");
                    break;
                case NavApp.Yandex:
                    list.Add($"yandexnavi://build_route_on_map?lat_to={la2}&lon_to={lo2}");
                    list.Add($"https://yandex.ru/maps/?rtext=~{la2},{lo2}&rtt=auto");
                    break;
                default:
                    list.Add($"google.navigation:q={la2},{lo2}");
                    break;
            }
        }
        list.Add(NavUri(lat, lng, address));
        list.Add(MapsWebUrl(lat, lng, address));
        // For Google with coordinates, the entry added at the default case equals NavUri's result,
        // so Distinct drops the repeat and two links remain.
        return list.Distinct().ToList();
    }

    public static IReadOnlyList<string> NavCandidates(CourierOrder order, string navApp = NavApp.Google)
        => NavCandidates(order.Lat, order.Lng, order.Address, navApp);

    public static string? TelUri(string? phone)
    {
        var raw = phone?.Trim() ?? "";
        var digits = DeliveryFormat.PhoneDigits(raw);
        if (digits.Length == 0) return null;
        // A plus sign is kept only when the trimmed input starts with it. For example, " +995
        // (555) 12-34 " gives "tel:+9955551234".
        return "tel:" + (raw.StartsWith('+') ? "+" : "") + digits;
    }

    public static string? WhatsAppUrl(string? phone)
    {
        var digits = DeliveryFormat.PhoneDigits(phone);
        // Gives null when the input has no digits.
        return digits.Length == 0 ? null : "https://wa.me/" + digits;
    }
}
