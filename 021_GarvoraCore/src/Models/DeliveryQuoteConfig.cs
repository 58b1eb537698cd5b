using System.Text.Json.Nodes;

namespace Garvora.Core.Models;

/// <summary>
/// The slice of a menu's config the quote computation needs: the delivery settings and the restaurant's
/// location, the home-delivery radius anchor.
/// </summary>
public sealed record DeliveryQuoteConfig(DeliverySettings Delivery, GeoPoint? RestaurantLocation = null)
{
    /// <summary>
    /// Only real JSON numbers count. Numeric text such as "5" reads as absent here, and non-finite
    /// values are rejected.
    /// </summary>
    private static double? Num(JsonNode? n) =>
        n is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.Number &&
        v.TryGetValue<double>(out var d) && double.IsFinite(d) ? d : (double?)null;

    /// <summary>
    /// Non-string values and the empty string both read as absent.
    /// </summary>
    private static string? Str(JsonNode? n) =>
        n is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String ? v.GetValue<string>() is { Length: > 0 } s ? s : null : null;

    private static GeoPoint? Point(JsonNode? lat, JsonNode? lng)
    {
        if (Num(lat) is not { } a || Num(lng) is not { } o) return null;
        return new GeoPoint(a, o);
    }

    /// <summary>
    /// Takes an array of [lat, lng] pairs. Extra elements are ignored and bad vertices are dropped,
    /// so an array can give an empty list. Only a non-array gives null.
    /// </summary>
    private static IReadOnlyList<GeoPoint>? Polygon(JsonNode? n)
    {
        if (n is not JsonArray arr) return null;
        var list = new List<GeoPoint>(arr.Count);
        foreach (var p in arr)
            if (p is JsonArray pt && pt.Count >= 2 && Point(pt[0], pt[1]) is { } g) list.Add(g);
        return list;
    }

    /// <summary>
    /// Parses a config document: the <c>delivery</c> object (pricing, zones, zone polygon) and the
    /// <c>restaurantLocation</c> point. Returns <c>null</c> when the node is not an object.
    /// </summary>
    public static DeliveryQuoteConfig? Parse(JsonNode? node)
    {
        if (node is not JsonObject o) return null;
        DeliverySettings? delivery = null;
        if (o["delivery"] is JsonObject d)
        {
            // Flags are on only for JSON true; "true" or 1 leaves them off.
            var pricing = d["deliveryPricing"] is JsonObject p
                ? new DeliveryPricing(p["enabled"] is JsonValue pe && pe.GetValueKind() == System.Text.Json.JsonValueKind.True,
                    Num(p["baseFee"]), Num(p["perKm"]), Num(p["freeFrom"]), Num(p["maxKm"]))
                : null;
            List<DeliveryZone>? zones = null;
            // A missing zones field stays null, but an array with no objects gives an empty list.
            if (d["zones"] is JsonArray za)
            {
                zones = new List<DeliveryZone>();
                foreach (var zn in za)
                    if (zn is JsonObject z)
                        zones.Add(new DeliveryZone(
                            Polygon(z["polygon"]) ?? Array.Empty<GeoPoint>(),
                            Str(z["id"]), Str(z["name"]),
                            Num(z["deliveryFee"]), Num(z["minOrder"]), Num(z["etaMinutes"])));
            }
            delivery = new DeliverySettings(
                d["enabled"] is JsonValue de && de.GetValueKind() == System.Text.Json.JsonValueKind.True,
                Num(d["baseFee"]), Num(d["freeFrom"]), Num(d["minOrder"]), Num(d["radiusKm"]),
                pricing, Num(d["etaMinutes"]), zones, Polygon(d["zonePolygon"]));
        }
        // Unlike polygon vertices, the venue location also accepts numeric text.
        return new DeliveryQuoteConfig(delivery,
            o["restaurantLocation"] is JsonObject loc &&
            Coordinate(loc["lat"]) is { } a && Coordinate(loc["lng"]) is { } g ? new GeoPoint(a, g) : null);
    }

    /// <summary>
    /// A coordinate from a config value: a JSON number, or numeric text parsed with the invariant culture.
    /// </summary>
    public static double? Coordinate(JsonNode? n)
    {
        if (Num(n) is { } d) return d;
        var s = Str(n);
        // Float style allows a sign, a decimal point and an exponent. Under the invariant culture
        // "52,5" fails. Text such as "1e400" or "NaN" parses to a non-finite value and is
        // rejected.
        return s is not null && double.TryParse(s.Trim(), System.Globalization.NumberStyles.Float,
                                       System.Globalization.CultureInfo.InvariantCulture, out var v) && double.IsFinite(v)
            ? v
            : null;
    }

    /// <summary>
    /// The venue point for the effective config: <see cref="RestaurantLocation"/> from
    /// <see cref="Parse"/>, else from the plain <c>latitude</c>/<c>longitude</c> values.
    /// </summary>
    public static GeoPoint? VenuePoint(DeliveryQuoteConfig? cfg, JsonNode? latitude, JsonNode? longitude)
        => cfg?.RestaurantLocation is { } def ? def
           : Coordinate(latitude) is { } a && Coordinate(longitude) is { } o ? new GeoPoint(a, o) : null;
}
