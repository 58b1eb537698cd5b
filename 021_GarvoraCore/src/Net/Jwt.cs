/*
 * Reads a JWT's payload claims without checking the signature. Claims splits the token on dots,
 * base64url-decodes the second segment and parses it as a JSON object, returning null on any
 * failure. Claim, ExpiresAt and IsExpired all build on Claims, so a malformed token gives no
 * claim, expiry 0 and counts as expired.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Core.Net;

/// <summary>Dependency-free JWT payload inspection (no signature verification).</summary>
public static class Jwt
{
    /// <summary>Decoded payload claims, or null when the token is malformed.</summary>
    public static JsonObject? Claims(string? token)
    {
        if (string.IsNullOrEmpty(token)) return null;
        var parts = token.Split('.');
        // With fewer than two segments there is no payload to read.
        if (parts.Length < 2) return null;
        var bytes = Base64UrlDecode(parts[1]);
        if (bytes is null) return null;
        try
        {
            return JsonNode.Parse(bytes) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }
    /// <summary>
    /// A missing claim, a non-string value such as a number, or an empty string all yield null.
    /// </summary>
    public static string? Claim(string? token, string claim) =>
        Claims(token)?[claim] is JsonValue v && v.TryGetValue<string>(out var s) && !string.IsNullOrEmpty(s) ? s : null;
    /// <summary>Unix-seconds expiry, or 0 when absent / unreadable.</summary>
    public static long ExpiresAt(string? token)
    {
        if (Claims(token)?["exp"] is not JsonValue v) return 0;
        if (v.TryGetValue<long>(out var l)) return l;
        // A fractional exp is truncated to whole seconds.
        if (v.TryGetValue<double>(out var d)) return (long)d;
        return 0;
    }
    /// <summary>True when the exp claim is missing or (within the skew window) past.</summary>
    public static bool IsExpired(string? token, DateTimeOffset now, TimeSpan skew)
    {
        var exp = ExpiresAt(token);
        // Skew moves now forward, so a token expiring within the skew window already counts as
        // expired.
        return exp <= 0 || DateTimeOffset.FromUnixTimeSeconds(exp) <= now + skew;
    }
    internal static byte[]? Base64UrlDecode(string value)
    {
        var s = value.Replace('-', '+').Replace('_', '/');
        // A remainder of 1 is never valid base64, while 2 or 3 need padding, e.g. "YQ" becomes
        // "YQ==".
        switch (s.Length % 4)
        {
            case 1:
                return null;
            case 2:
                s += "==";
                break;
            case 3:
                s += "=";
                break;
        }
        try
        {
            return Convert.FromBase64String(s);
        }
        catch (FormatException)
        {
            return null;
        }
    }
    internal static string Base64UrlEncode(string text) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes(text))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
