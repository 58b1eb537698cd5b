namespace Garvora.Delivery.Models;

using System.Text.Json.Serialization;

/// A courier's latest known position, as the restaurant tracking view sees it.
///
/// Lat/Lng/At is the core; every other field is nullable, so a point with no heading/ETA/
/// presence data still decodes cleanly. JSON names are given per field via JsonPropertyName.
public sealed record TrackPoint
{
    /// <summary>
    /// Lat and Lng are non-nullable and decode as 0 when absent in the JSON.
    /// </summary>
    [JsonPropertyName("lat")] public double Lat { get; init; }
    [JsonPropertyName("lng")] public double Lng { get; init; }
    /// <summary>
    /// Defaults to empty rather than null, so a point decoded without "at" still has a non-null
    /// timestamp string.
    /// </summary>
    [JsonPropertyName("at")] public string At { get; init; } = "";
    [JsonPropertyName("heading")] public float? Heading { get; init; }
    [JsonPropertyName("speed")] public float? Speed { get; init; }
    [JsonPropertyName("etaMin")] public int? EtaMin { get; init; }
    [JsonPropertyName("status")] public string Status { get; init; }
    [JsonPropertyName("courierName")] public string CourierName { get; init; }
    [JsonPropertyName("online")] public bool? Online { get; init; }
    [JsonPropertyName("activeOrders")] public int? ActiveOrders { get; init; }
    /// <summary>
    /// Stays null when the JSON has no "sos" object, so callers must null-check before reading
    /// Active.
    /// </summary>
    [JsonPropertyName("sos")] public SosInfo Sos { get; init; }
}
