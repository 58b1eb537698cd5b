/*
 * Prices a delivery to a point and turns the result into cart, notice, badge and submit fields.
 * Quote picks one pricing mode in a fixed order: polygon zones (or a single legacy polygon), then
 * per-km distance pricing when enabled, then the flat base fee. CartFee, Notices, Badge and
 * PutPointFields only read the result record that Quote returns, so they are called after it. All
 * fees pass through Round2.
 */
using System.Text.Json.Nodes;
using Garvora.Core.Models;

namespace Garvora.Pos.Taking;

/// <summary>
/// Pure delivery-fee pricing: zones →
/// distance → flat config fallback with a 2-dp rounded fee.
/// </summary>
public static class PosDeliveryQuote
{
    /// <summary>
    /// Rounds half up to two decimals, e.g. 3.456 → floor(345.6 + 0.5) = 346 → 3.46.
    /// </summary>
    public static double Round2(double x) => Math.Floor(x * 100 + 0.5) / 100;

    public static double HaversineKm(GeoPoint a, GeoPoint b)
    {
        double Rad(double deg) => deg * Math.PI / 180;
        var dLat = Rad(b.Lat - a.Lat);
        var dLng = Rad(b.Lng - a.Lng);
        var h = Math.Pow(Math.Sin(dLat / 2), 2) +
                Math.Cos(Rad(a.Lat)) * Math.Cos(Rad(b.Lat)) * Math.Pow(Math.Sin(dLng / 2), 2);
        // 12742 is twice Earth's mean radius in km; the Min clamp stops floating error pushing the
        // square root above 1, where Asin would return NaN.
        return 12742 * Math.Asin(Math.Min(1, Math.Sqrt(h)));
    }

    public static bool PointInPolygon(GeoPoint p, IReadOnlyList<GeoPoint>? polygon)
    {
        // Fewer than three vertices cannot enclose an area, so the point counts as outside.
        if (polygon == null || polygon.Count < 3) return false;
        var inside = false;
        var x = p.Lng; var y = p.Lat;
        for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
        {
            var xi = polygon[i].Lat; var yi = polygon[i].Lng;
            var xj = polygon[j].Lat; var yj = polygon[j].Lng;
            // Ray-casting: each edge the ray from the point crosses flips the parity, and an odd
            // count means inside.
            if ((xi > y) != (xj > y) && x < (yj - yi) * (y - xi) / (xj - xi) + yi)
                inside = !inside;
        }
        return inside;
    }

    public static DeliveryZone? ResolveZone(
        GeoPoint p, IReadOnlyList<DeliveryZone>? zones,
        IReadOnlyList<GeoPoint>? legacyPolygon, double? legacyBaseFee)
    {
        // A non-empty zone list takes precedence; only without it is a polygon of at least three
        // points wrapped as one zone with id "legacy" and the legacy base fee.
        var effective = (zones != null && zones.Count > 0)
            ? zones
            : (legacyPolygon != null && legacyPolygon.Count >= 3)
                ? (IReadOnlyList<DeliveryZone>)new[] { new DeliveryZone(legacyPolygon, "legacy", null, legacyBaseFee, null, null) }
                : Array.Empty<DeliveryZone>();
        // The first containing zone wins, so list order decides overlaps; no match gives null.
        return effective.FirstOrDefault(z => PointInPolygon(p, z.Polygon));
    }

    public static PosDeliveryQuoteResult Quote(
        DeliveryQuoteConfig? cfg, GeoPoint? venue, GeoPoint point)
    {
        var d = cfg?.Delivery;
        // Without delivery config the result has no fee and mode "none".
        if (d == null)
            return new PosDeliveryQuoteResult(null, false, "none", null, null, null, null, null, null);

        var dist = venue != null ? HaversineKm(point, venue) : (double?)null;
        // Radius only marks a point outside when it is positive and the venue is known; it never
        // blocks a price.
        var outside = d.RadiusKm is > 0 && dist is double km && km > d.RadiusKm;

        if (d.Zones is { Count: > 0 } || d.ZonePolygon is { Count: >= 3 })
        {
            var z = ResolveZone(point, d.Zones, d.ZonePolygon, d.BaseFee);
            // A point in no zone gets a null fee and is flagged outside.
            if (z == null)
                return new PosDeliveryQuoteResult(
                    null, true, "zone", null, null,
                    d.EtaMinutes, d.MinOrder, d.FreeFrom, dist);
            return new PosDeliveryQuoteResult(
                Round2(z.DeliveryFee ?? 0), outside, "zone", z.Id, z.Name,
                z.EtaMinutes ?? d.EtaMinutes, z.MinOrder ?? d.MinOrder, d.FreeFrom, dist);
        }

        var p = d.Pricing;
        if (p is { Enabled: true })
        {
            var fee = p.BaseFee ?? 0;
            // Without a venue only the base fee applies; e.g. base 2, PerKm 0.5 and 3.2 km give
            // 3.6.
            double total = fee + (dist == null ? 0 : dist.Value * (p.PerKm ?? 0));
            // A positive MaxKm adds a second outside check on top of the radius one.
            var pricedOutside = outside || (dist is double km2 && p.MaxKm is > 0 && km2 > p.MaxKm);
            return new PosDeliveryQuoteResult(
                Round2(total), pricedOutside, "distance", null, null,
                d.EtaMinutes, d.MinOrder, p.FreeFrom ?? d.FreeFrom, dist);
        }
        return new PosDeliveryQuoteResult(
            Round2(d.BaseFee ?? 0), outside, "flat", null, null,
            d.EtaMinutes, d.MinOrder, d.FreeFrom, dist);
    }

    /// <summary>Order total fee: 0 once the free threshold is met. Null = unpriced.</summary>
    public static double? CartFee(PosDeliveryQuoteResult? q, double subtotal)
    {
        if (q?.Fee is not double fee) return null;
        // Example: FreeFrom 30 with subtotal 30 gives 0; a zero or missing threshold never waives
        // the fee.
        if (q.FreeFrom is > 0 && subtotal >= q.FreeFrom.Value) return 0;
        return fee;
    }

    /// <summary>Informational notices for the delivery quote.</summary>
    public static PosDeliveryNotices Notices(PosDeliveryQuoteResult? q, double? feeForCart, double subtotal)
    {
        if (q == null) return PosDeliveryNotices.None;
        var min = q.MinOrder is > 0 && subtotal < q.MinOrder.Value ? q.MinOrder : null;
        // The free notice appears only when the cart fee is exactly zero because the threshold was
        // met.
        var free = feeForCart == 0 && q.FreeFrom is > 0 && subtotal >= q.FreeFrom.Value ? q.FreeFrom : null;
        return new(q.OutsideZone, min, free);
    }

    /// <summary>Short badge content, e.g. "Zone: North · ~45 min" or "3.2 km · ~45 min".</summary>
    public static string Badge(PosDeliveryQuoteResult? q, string zoneLabel, string kmLabel, string etaLabel)
    {
        if (q == null) return "";
        // A zone name is preferred over distance; "{n}" in the labels is replaced with
        // invariant-culture digits.
        var place = !string.IsNullOrEmpty(q.ZoneName)
            ? $"{zoneLabel}: {q.ZoneName}"
            : q.DistanceKm is double km
                ? kmLabel.Replace("{n}", km.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal)
                : "";
        var eta = q.EtaMinutes is double e && e != 0
            ? "~" + etaLabel.Replace("{n}", e.ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal)
            : "";
        // Empty parts are dropped so no stray separator appears.
        return string.Join(" · ", new[] { place, eta }.Where(s => s.Length > 0));
    }

    /// <summary>
    /// Write lat/lng/zoneName/etaMinutes/outsideZone onto the submit `delivery`
    /// object. `zoneId` is not sent; it lives only in the local quote result.
    /// </summary>
    public static void PutPointFields(JsonObject delivery, GeoPoint? point, PosDeliveryQuoteResult? q, bool stale)
    {
        // A missing or stale point writes nothing, leaving keys already on the object untouched.
        if (point == null || stale) return;
        delivery["lat"] = point.Lat;
        delivery["lng"] = point.Lng;
        // Optional fields are only added when meaningful, so a zero ETA or inside point leaves the
        // key absent.
        if (!string.IsNullOrEmpty(q?.ZoneName)) delivery["zoneName"] = q.ZoneName;
        if (q?.EtaMinutes is double eta && eta != 0) delivery["etaMinutes"] = eta;
        if (q?.OutsideZone == true) delivery["outsideZone"] = true;
    }
}
