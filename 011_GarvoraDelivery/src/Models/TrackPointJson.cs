/*
 * Converts TrackPoint values to and from compact JSON through one shared options instance; parsing
 * returns null instead of throwing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Garvora.Delivery.Models;

public static class TrackPointJson
{
    private static readonly JsonSerializerOptions Options = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false,
    };

    public static string Serialize(TrackPoint p) =>
        JsonSerializer.Serialize(p, Options);

    public static TrackPoint? TryParse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        // Malformed JSON yields null here, and blank input never reaches the serializer.
        try { return JsonSerializer.Deserialize<TrackPoint>(json, Options); }
        catch (JsonException) { return null; }
    }
}
