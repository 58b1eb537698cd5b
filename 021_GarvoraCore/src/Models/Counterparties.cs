/*
 * Typed shapes for the courier, waiter, customer, delivery and customer-pickup parts of an order,
 * with JsonPropertyName mapping each property to its wire key for System.Text.Json. All properties
 * are nullable, so a key missing from the payload leaves the property null instead of failing the
 * read. Time values stay as raw strings and are not parsed here.
 */
namespace Garvora.Core.Models;

using System.Text.Json.Serialization;

using Garvora.Core.Json;

/// <summary>The courier node.</summary>
public sealed record OrderCourier : WireModel
{
    [JsonPropertyName("sub")]
    public string? Sub { get; set; }

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("takenAt")]
    public string? TakenAt { get; set; }

    [JsonPropertyName("pickedUpAt")]
    public string? PickedUpAt { get; set; }

    [JsonPropertyName("deliveredAt")]
    public string? DeliveredAt { get; set; }
}

/// <summary>The waiter node.</summary>
public sealed record OrderWaiter : WireModel
{
    [JsonPropertyName("sub")]
    public string? Sub { get; set; }

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("assignedAt")]
    public string? AssignedAt { get; set; }

    [JsonPropertyName("source")]
    public string? Source { get; set; }
}

/// <summary>The customer node.</summary>
public sealed record OrderCustomer : WireModel
{
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("phone")]
    public string? Phone { get; set; }

    [JsonPropertyName("phoneCountry")]
    public string? PhoneCountry { get; set; }

    [JsonPropertyName("email")]
    public string? Email { get; set; }
}

/// <summary>The delivery node.</summary>
public sealed record OrderDelivery : WireModel
{
    [JsonPropertyName("address")]
    public string? Address { get; set; }

    /// <summary>
    /// Nullable coordinates let an absent position stay null rather than reading as 0,0.
    /// </summary>
    [JsonPropertyName("lat")]
    public double? Lat { get; set; }

    [JsonPropertyName("lng")]
    public double? Lng { get; set; }

    [JsonPropertyName("placeId")]
    public string? PlaceId { get; set; }

    [JsonPropertyName("notes")]
    public string? Notes { get; set; }

    [JsonPropertyName("fee")]
    public double? Fee { get; set; }

    [JsonPropertyName("distanceKm")]
    public double? DistanceKm { get; set; }

    /// <summary>
    /// Being int?, a fractional JSON number such as 12.5 fails deserialization instead of rounding.
    /// </summary>
    [JsonPropertyName("etaMinutes")]
    public int? EtaMinutes { get; set; }

    [JsonPropertyName("scheduledFor")]
    public string? ScheduledFor { get; set; }

    /// <summary>
    /// Null means the flag was not sent, which is distinct from an explicit false.
    /// </summary>
    [JsonPropertyName("outsideZone")]
    public bool? OutsideZone { get; set; }
}

/// <summary>The pickup node, set when the customer collects the order.</summary>
public sealed record OrderPickup : WireModel
{
    [JsonPropertyName("scheduledFor")]
    public string? ScheduledFor { get; set; }

    [JsonPropertyName("etaMinutes")]
    public int? EtaMinutes { get; set; }

    /// <summary>
    /// Kept as an untyped JsonNode, so any JSON shape (object, boolean, string) is held as-is, and
    /// readers must check the node kind before using it.
    /// </summary>
    [JsonPropertyName("curbside")]
    public System.Text.Json.Nodes.JsonNode? Curbside { get; set; }
}
