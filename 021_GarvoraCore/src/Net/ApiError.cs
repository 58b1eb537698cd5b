using System.Text.Json;

namespace Garvora.Core.Net;

/// <summary>
/// The backend's structured error body (<c>{"code", "error", "message", "detail"}</c>), carried by
/// <see cref="Support.GarvoraCoreException.Api"/> on an HTTP failure.
/// </summary>
public sealed record ApiError(string? Code, string? Error, string? Message, string? Detail)
{
    /// <summary>The error body in <paramref name="text"/>; null when it is no JSON object or names
    /// none of the four fields.</summary>
    public static ApiError? TryParse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        try
        {
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            var error = new ApiError(Str(root, "code"), Str(root, "error"), Str(root, "message"), Str(root, "detail"));
            return error.Describe() is null ? null : error;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>One line for logs and exception messages: the code (error, else code), then the
    /// message; null when the body says nothing.</summary>
    public string? Describe()
    {
        var code = Error ?? Code;
        var text = Message ?? Detail;
        if (code is null) return text;
        return text is null ? code : code + " — " + text;
    }

    private static string? Str(JsonElement o, string name) =>
        o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
        && v.GetString() is { Length: > 0 } s ? s : null;
}
