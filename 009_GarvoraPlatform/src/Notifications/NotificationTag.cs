using System;
using System.Security.Cryptography;
using System.Text;

namespace Garvora.Platform.Notifications;

public static class NotificationTag
{
    /// First 16 lowercase hex characters of the SHA-256 of the UTF-8 collapse
    /// key; null for a null or empty key.
    public static string? For(string? collapseKey)
    {
        if (string.IsNullOrEmpty(collapseKey)) return null;
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(collapseKey));
        // SHA-256 gives 64 hex characters; only the first 16 (64 bits) are kept.
        return Convert.ToHexStringLower(digest)[..16];
    }

    /// Thread preferred; else the collapse key's prefix before the first ':';
    /// else null. Sources longer than 16 characters are hashed.
    public static string? GroupFor(string? collapseKey, string? thread = null)
    {
        var source = thread;
        if (string.IsNullOrEmpty(source) && collapseKey != null)
        {
            var colon = collapseKey.IndexOf(':');
            // A colon at index 0 yields no prefix, so a key like ":x" falls through to null.
            if (colon > 0) source = collapseKey.Substring(0, colon);
        }
        if (string.IsNullOrEmpty(source)) return null;
        // Short sources are used verbatim, so a 16-character group and a hashed long one can
        // coincide only by hash collision.
        return source.Length <= 16 ? source : For(source)!;
    }
}
