using System;
using System.Collections.Generic;
using System.Net;

namespace Garvora.Courier.Core;

/// <summary>
///     The launch-argument deep link for the courier surface, shared by every host.
///     Malformed links yield null: a launch argument must never throw.
/// </summary>
public static class CourierLaunchLink
{
    /// <summary>The surface every courier notification deep-links to.</summary>
    public const string Surface = "courier";

    /// <summary>The launch-argument protocol.</summary>
    public const string Protocol = "garvora-courier";

    private const string NotifyHost = "notify";
    private const string OrderHost = "order";

    /// <summary>
    ///     The orderId carried by a deep-link launch argument, or null when the
    ///     argument carries no valid one. Whitespace, surrounding double quotes and
    ///     repeated slashes after the scheme are tolerated; malformed links never
    ///     throw. Two shapes are accepted:
    ///     <c>garvora-courier://notify?orderId=…</c> and
    ///     <c>garvora-courier://order/…</c>.
    /// </summary>
    public static string? OrderIdOf(string? arg)
    {
        if (string.IsNullOrWhiteSpace(arg))
        {
            return null;
        }

        // Whitespace is trimmed, then quotes, so a quoted argument with inner spaces keeps them;
        // only the outer layer is removed.
        var value = arg.Trim().Trim('"');
        var prefix = Protocol + ":";
        if (!value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var rest = value[prefix.Length..].TrimStart('/');
        // The host must end at the string end, a slash or a query, so a host like "notifyx" is not
        // taken for notify.
        if (rest.StartsWith(NotifyHost, StringComparison.OrdinalIgnoreCase)
            && (rest.Length == NotifyHost.Length || rest[NotifyHost.Length] == '/' || rest[NotifyHost.Length] == '?'))
        {
            // Without a query the notify shape yields null.
            return QueryValue(rest, "orderId");
        }

        // The path shape: the id runs up to the first query, fragment or slash.
        if (rest.StartsWith(OrderHost + "/", StringComparison.OrdinalIgnoreCase))
        {
            var raw = rest[(OrderHost.Length + 1)..];
            // With "order/abc/def?x=1" the id is "abc"; "order/" alone gives an empty id and so
            // null.
            var end = raw.IndexOfAny(['?', '#', '/']);
            if (end >= 0)
            {
                raw = raw[..end];
            }

            // Unescaping runs before the trim, so an escaped space at either end is also trimmed.
            raw = Uri.UnescapeDataString(raw).Trim();
            return raw.Length == 0 ? null : raw;
        }

        return null;
    }

    /// <summary>
    ///     Every deep-linked order id among raw argument strings, each once, in
    ///     message order, or an empty list when no argument is a courier deep link.
    /// </summary>
    public static IReadOnlyList<string> OrderIdsOf(IEnumerable<string?> args)
    {
        // Ordinal comparison: ids differing only in case are both kept.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var ids = new List<string>();
        foreach (var arg in args)
        {
            var id = OrderIdOf(arg);
            if (id is not null && seen.Add(id))
            {
                ids.Add(id);
            }
        }

        return ids;
    }

    /// <summary>The canonical deep link for one order.</summary>
    public static string OrderLink(string orderId)
    {
        // The id is escaped, so OrderIdOf on this link returns the same id unless it has
        // surrounding whitespace or is empty.
        return $"{Protocol}://{OrderHost}/{Uri.EscapeDataString(orderId)}";
    }

    private static string? QueryValue(string rest, string key)
    {
        var query = rest.IndexOf('?');
        if (query < 0)
        {
            return null;
        }

        // Empty pairs from "&&" are skipped; the first pair whose decoded key matches wins even if
        // its value is empty, which gives null.
        foreach (var pair in rest[(query + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=');
            if (eq < 0)
            {
                continue;
            }

            // The key compare is ordinal and case-sensitive, unlike the scheme and host checks.
            if (WebUtility.UrlDecode(pair[..eq]) != key)
            {
                continue;
            }

            // UrlDecode turns a plus into a space, unlike Uri.UnescapeDataString on the path
            // shape.
            var value = WebUtility.UrlDecode(pair[(eq + 1)..]).Trim();
            return value.Length == 0 ? null : value;
        }

        return null;
    }
}
