using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Garvora.Platform.Notifications;

public static class NotificationLaunch
{
    /// `<protocol>:notify?key=value&…`; keys are sorted ordinally so one
    /// payload always gives one URI.
    public static string Format(string surface, IReadOnlyDictionary<string, string> data, string? action = null)
    {
        // Produces e.g. "garvora-pos:notify?"; with empty data and no action the URI ends in a
        // bare '?'.
        var sb = new StringBuilder(PushContract.Protocol(surface)).Append(':').Append(Host).Append('?');
        bool first = true;
        var pairs = data.ToList();
        // An explicit action overrides nothing: if data already holds "action", both pairs are
        // emitted and Parse keeps the later one in sort order.
        if (action != null) pairs.Add(new KeyValuePair<string, string>("action", action));
        // Ordinal sort keeps the output independent of culture and dictionary order.
        foreach (var (key, value) in pairs.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            if (!first) sb.Append('&');
            first = false;
            sb.Append(QueryEscape(key)).Append('=').Append(QueryEscape(value));
        }
        return sb.ToString();
    }

    public const string Host = "notify";

    /// Parse a launch string if it is a notification: the scheme must be this
    /// surface's protocol and the rest, after any slashes, must start with
    /// `notify`. Any other string returns null. The `action` key is taken out
    /// of the data.
    public static NotificationActivation? Parse(string? arg, string surface)
    {
        if (string.IsNullOrWhiteSpace(arg)) return null;
        string prefix = PushContract.Protocol(surface) + ":";
        // Surrounding quotes are stripped because shells may pass the activation argument quoted.
        var clean = arg.Trim().Trim('"');
        if (!clean.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return null;
        var rest = clean.Substring(prefix.Length).TrimStart('/');
        // Only the start is checked, so "notifyX" is accepted too.
        if (!rest.StartsWith(Host, StringComparison.OrdinalIgnoreCase)) return null;
        var q = rest.IndexOf('?');
        var data = new Dictionary<string, string>(StringComparer.Ordinal);
        if (q >= 0)
        {
            foreach (var pair in rest.Substring(q + 1).Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = pair.IndexOf('=');
                var k = WebUtility.UrlDecode(eq < 0 ? pair : pair.Substring(0, eq));
                var v = eq < 0 ? "" : WebUtility.UrlDecode(pair.Substring(eq + 1));
                // Later duplicate keys overwrite earlier ones; pairs with an empty key are
                // dropped.
                if (k.Length > 0) data[k] = v;
            }
        }
        data.Remove("action", out var action);
        // An empty action value is treated as absent.
        return new NotificationActivation(data, string.IsNullOrEmpty(action) ? null : action);
    }

    /// First parseable notification argument in a launch command line, or
    /// null.
    public static NotificationActivation? FromArgs(IEnumerable<string> args, string surface)
        => args.Select(a => Parse(a, surface)).FirstOrDefault(a => a != null);

    /// Unreserved characters pass through, a space becomes '+', everything
    /// else is UTF-8 %XX.
    internal static string QueryEscape(string s)
    {
        var sb = new StringBuilder(s.Length + 8);
        foreach (var b in Encoding.UTF8.GetBytes(s))
        {
            // Working byte by byte means every byte of a multi-byte character is at least 0x80 and
            // so is always percent-encoded.
            char c = (char)b;
            bool unreserved = c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9'
                              || c is '-' or '_' or '.' or '~';
            // Space as '+' round-trips because WebUtility.UrlDecode turns '+' back into a space.
            if (unreserved) sb.Append(c);
            else if (c == ' ') sb.Append('+');
            else sb.Append('%').Append(b.ToString("X2"));
        }
        return sb.ToString();
    }
}
