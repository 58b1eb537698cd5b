using System.Text.Json;
using System.Text.Json.Serialization;

namespace Garvora.Core.Json;

/// <summary>
/// The one JSON dialect of the wire models, caches and stored files: camelCase names,
/// case-insensitive reads, null members left out on write.
/// </summary>
public static class GarvoraJson
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options);

    /// <summary>Throws <see cref="JsonException"/> on malformed JSON or a wrong shape; JSON <c>null</c> gives null.</summary>
    public static T? Deserialize<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);

    /// <summary>The same read from a UTF-8 body, such as <c>HttpResult.Body</c>.</summary>
    public static T? Deserialize<T>(ReadOnlySpan<byte> utf8Json) => JsonSerializer.Deserialize<T>(utf8Json, Options);

    /// <summary>False, with <paramref name="value"/> default, when <paramref name="json"/> is null or not valid JSON for <typeparamref name="T"/>.</summary>
    public static bool TryDeserialize<T>(string? json, out T? value)
    {
        value = default;
        if (json is null) return false;
        try
        {
            value = JsonSerializer.Deserialize<T>(json, Options);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
