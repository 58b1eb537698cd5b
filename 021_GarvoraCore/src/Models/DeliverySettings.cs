namespace Garvora.Core.Models;

/// <summary>
/// A location's home-delivery settings: flat fee, radius, optional distance pricing, and the
/// zones (or the older single zone polygon) that price by area.
/// </summary>
public sealed record DeliverySettings(
    bool Enabled,
    double? BaseFee,
    double? FreeFrom,
    double? MinOrder,
    double? RadiusKm,
    DeliveryPricing? Pricing,
    double? EtaMinutes,
    IReadOnlyList<DeliveryZone>? Zones,
    IReadOnlyList<GeoPoint>? ZonePolygon);

/// <summary>Distance pricing: a base fee plus a price per km, free from a cart total, up to a
/// maximum distance.</summary>
public sealed record DeliveryPricing(bool Enabled, double? BaseFee, double? PerKm, double? FreeFrom, double? MaxKm);

/// <summary>One priced delivery area.</summary>
public sealed record DeliveryZone(
    IReadOnlyList<GeoPoint> Polygon,
    string? Id,
    string? Name,
    double? DeliveryFee,
    double? MinOrder,
    double? EtaMinutes);
