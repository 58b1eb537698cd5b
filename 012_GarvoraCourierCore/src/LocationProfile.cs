/*
 * Turns a location's profile JSON into typed records: raw text or an already parsed object becomes
 * a LocationProfile, and its nested settings object is handed to LocationSettings.Parse. Scalar
 * fields are read through the Lenient helpers, while phone, address, delivery config and the
 * guest-orders flag stay as JSON nodes rather than being converted.
 */
using System.Text.Json.Nodes;

namespace Garvora.Courier.Core;

/// <summary>Settings subset: currency + delivery config + guestOrders.</summary>
public sealed record LocationSettings
{
    public string? Currency { get; init; }
    public string? DefaultLanguage { get; init; }
    public JsonNode? GuestOrdersBeforeAcceptance { get; init; }
    public string? Timezone { get; init; }
    public JsonNode? DeliveryConfig { get; init; }

    /// <summary>
    /// Any settings node that is not a JSON object, including null, yields null rather than an
    /// empty record, so a missing settings block stays distinguishable.
    /// </summary>
    public static LocationSettings? Parse(JsonNode? n) => n is JsonObject o
        ? new LocationSettings
        {
            Currency = Lenient.Str(o["currency"]), DefaultLanguage = Lenient.Str(o["defaultLanguage"]),
            GuestOrdersBeforeAcceptance = Lenient.Raw(o, "guestOrdersBeforeAcceptance"), Timezone = Lenient.Str(o["timezone"]),
            DeliveryConfig = Lenient.Raw(o, "deliveryConfig"),
        }
        : null;
}

/// <summary>One location's public profile.</summary>
public sealed record LocationProfile
{
    public string? Id { get; init; }
    public string? Name { get; init; }
    public string? DomainName { get; init; }
    public double? Latitude { get; init; }
    public double? Longitude { get; init; }
    public string? Timezone { get; init; }
    public LocationSettings? Settings { get; init; }
    public JsonNode? Phone { get; init; }
    public JsonNode? Address { get; init; }

    /// <summary>
    /// Parses the text with Lenient.ParseObject and delegates to the object overload, so both entry
    /// points map fields the same way.
    /// </summary>
    public static LocationProfile Parse(string raw) => Parse(Lenient.ParseObject(raw));

    public static LocationProfile Parse(JsonObject o) => new()
    {
        Id = Lenient.Str(o["id"]), Name = Lenient.Str(o["name"]), DomainName = Lenient.Str(o["domainName"]),
        Latitude = Lenient.Num(o["latitude"]), Longitude = Lenient.Num(o["longitude"]), Timezone = Lenient.Str(o["timezone"]),
        Settings = LocationSettings.Parse(o["settings"]), Phone = Lenient.Raw(o, "phone"), Address = Lenient.Raw(o, "address"),
    };
}
