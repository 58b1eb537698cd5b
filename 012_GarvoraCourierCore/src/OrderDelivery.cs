/*
 * Turns a JSON object describing the delivery destination into an OrderDelivery: text fields go
 * through Lenient.Str, coordinates, fee and distance through Lenient.Num, and the ETA through
 * Lenient.Int; input that is not an object gives null.
 */
using System.Text.Json.Nodes;

namespace Garvora.Courier.Core;

/// <summary>Where to bring the goods.</summary>
public sealed record OrderDelivery
{
    public string? Address { get; init; }
    public double? Lat { get; init; }
    public double? Lng { get; init; }
    public string? Notes { get; init; }
    public double? Fee { get; init; }
    public double? DistanceKm { get; init; }
    /// <summary>
    /// Whole minutes, read through Lenient.Int, unlike the double-valued distance and fee.
    /// </summary>
    public int? EtaMinutes { get; init; }
    public string? ScheduledFor { get; init; }

    public static OrderDelivery? Parse(JsonNode? n)
    {
        if (n is not JsonObject o) return null;
        return new OrderDelivery
        {
            Address = Lenient.Str(o["address"]),
            Lat = Lenient.Num(o["lat"]),
            Lng = Lenient.Num(o["lng"]),
            Notes = Lenient.Str(o["notes"]),
            Fee = Lenient.Num(o["fee"]),
            DistanceKm = Lenient.Num(o["distanceKm"]),
            EtaMinutes = Lenient.Int(o["etaMinutes"]),
            ScheduledFor = Lenient.Str(o["scheduledFor"]),
        };
    }
}
