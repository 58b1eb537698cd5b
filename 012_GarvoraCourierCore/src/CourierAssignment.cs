/*
 * Builds a courier assignment record from a JSON object, reading each of its five string fields
 * through Lenient.Str; input that is not a JsonObject yields null rather than an empty record.
 */
using System.Text.Json.Nodes;

namespace Garvora.Courier.Core;

/// <summary>Who is carrying the order, with the timestamps of their claim.</summary>
public sealed record CourierAssignment
{
    public string? Sub { get; init; }
    public string? Name { get; init; }
    public string? TakenAt { get; init; }
    public string? PickedUpAt { get; init; }
    public string? DeliveredAt { get; init; }

    public static CourierAssignment? Parse(JsonNode? n)
    {
        // A JSON array, a primitive or a null node all stop here.
        if (n is not JsonObject o) return null;
        return new CourierAssignment
        {
            Sub = Lenient.Str(o["sub"]),
            Name = Lenient.Str(o["name"]),
            TakenAt = Lenient.Str(o["takenAt"]),
            PickedUpAt = Lenient.Str(o["pickedUpAt"]),
            DeliveredAt = Lenient.Str(o["deliveredAt"]),
        };
    }
}
