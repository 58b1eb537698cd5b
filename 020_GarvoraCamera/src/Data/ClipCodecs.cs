using System.Text.Json.Nodes;

namespace Garvora.Camera.Data;

/// <summary>One request to extract a clip from the rolling archive -
/// JSON for the web UI's <c>/api/clip</c>.</summary>
public sealed record ClipRequest(
    string EventId,
    long FromMs,
    long ToMs,
    string UploadUrl,
    IReadOnlyDictionary<string, string> UploadHeaders)
{
    /// <summary>
    /// Headers compare as a set of key/value pairs regardless of order, because the record's
    /// generated equality would only compare dictionary references.
    /// </summary>
    public bool Equals(ClipRequest? other) =>
        other is not null && EventId == other.EventId && FromMs == other.FromMs && ToMs == other.ToMs &&
        UploadUrl == other.UploadUrl && UploadHeaders.Count == other.UploadHeaders.Count &&
        UploadHeaders.All(kv => other.UploadHeaders.TryGetValue(kv.Key, out var v) && v == kv.Value);

    /// <summary>
    /// Only the header count goes into the hash, which stays consistent with Equals since equal
    /// requests have equal counts.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(EventId, FromMs, ToMs, UploadUrl, UploadHeaders.Count);
}

public static class ClipRequestCodec
{
    /// <summary>Max clip span - longer windows are clipped to this.</summary>
    public const long MaxWindowMs = 10L * 60 * 1000;

    /// <summary>Parse the <c>/api/clip</c> body. null when
    /// eventId / fromMs / toMs is missing, the window is empty, or upload.url
    /// isn't http(s).</summary>
    public static ClipRequest? Parse(string? body)
    {
        JsonObject? obj = Json.ParseObject(body);
        if (obj is null) return null;
        // A numeric eventId is accepted through its text form; missing or blank ids become empty
        // and are rejected.
        string eventId = Json.Content(obj.Prim("eventId"))?.Trim() ?? "";
        if (eventId.Length == 0 || !IsSafeEventId(eventId)) return null;
        // LongOf accepts numbers and numeric strings, but a fractional value such as 1.5 fails to
        // parse and rejects the request.
        if (Json.LongOf(obj, "fromMs") is not { } from ||
            Json.LongOf(obj, "toMs") is not { } toIn) return null;
        // Zero or negative starts are rejected, and so are empty or reversed windows.
        if (from <= 0 || toIn <= from) return null;
        // Clamping runs after the order check, so an over-long window keeps its start; from=1000,
        // to=900000 becomes to=601000.
        long to = Math.Min(toIn, from + MaxWindowMs); // clamp runaway windows
        if (obj["upload"] is not JsonObject up) return null;
        string url = Json.Content(up.Prim("url"))?.Trim() ?? "";
        if (!url.StartsWith("https://", StringComparison.Ordinal) &&
            !url.StartsWith("http://", StringComparison.Ordinal)) return null;
        var headers = new Dictionary<string, string>();
        // Header values that are objects, arrays or null are dropped, and numbers or booleans are
        // kept as their text.
        if (up["headers"] is JsonObject hs)
            foreach (var (k, node) in hs)
                if (Json.Content(node as JsonValue) is { } v) headers[k] = v;
        return new ClipRequest(eventId, from, to, url, headers);
    }

    /// <summary>Filesystem-safe event id bound for the clip filename:
    /// 1-64 letters, digits, '-' or '_'.</summary>
    public static bool IsSafeEventId(string id) =>
        id.Length is >= 1 and <= 64 && id.All(c => char.IsLetterOrDigit(c) || c is '-' or '_');
}
