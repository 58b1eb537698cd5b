namespace Garvora.Delivery.Models;

using System.Text.Json.Serialization;

/// The optional emergency sub-shape nested inside TrackPoint.Sos.
/// Lat/Lng are nullable.
public sealed record SosInfo
{
    [JsonPropertyName("active")] public bool Active { get; init; }
    [JsonPropertyName("at")] public string At { get; init; }
    /// <summary>
    /// The alert position can be missing even while Active is true, so read both coordinates as
    /// optional.
    /// </summary>
    [JsonPropertyName("lat")] public double? Lat { get; init; }
    [JsonPropertyName("lng")] public double? Lng { get; init; }
}
