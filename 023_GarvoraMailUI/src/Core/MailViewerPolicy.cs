/*
 * Decides, with no WebView involved, what the mail document may load or navigate to, and builds
 * the body's response headers. Resource and Navigation both accept the body's own address first
 * through IsDocument. Resource then serves inline parts by index, and lets a remote load through
 * only with image consent, a GET, an allowed context, an absolute http(s) URI and a public host.
 * Navigation cancels anything not user-initiated and passes the rest to MailLinks.Classify for a
 * confirm. Anything unmatched ends as Block or Cancel.
 */
using Garvora.Mail.Logic;

using System.Net;
using System.Net.Sockets;

namespace Garvora.Mail.UI.Core;

/// <summary>
/// Document and Inline mean the host serves the content itself; Allow lets the request reach the
/// network.
/// </summary>
public enum MailResourceAction
{
    Document,
    Inline,
    Allow,
    Block,
}

/// <summary>
/// InlineIndex stays -1 unless the decision came from the inline branch.
/// </summary>
public readonly record struct MailResourceDecision(MailResourceAction Action, int InlineIndex = -1);

public enum MailNavigationAction
{
    Allow,
    Confirm,
    Cancel,
}

/// <summary><paramref name="Link"/> is set only when <paramref name="Action"/> is <see cref="MailNavigationAction.Confirm"/>.</summary>
public readonly record struct MailNavigationDecision(MailNavigationAction Action, MailLink? Link = null);

/// <summary>
/// The allow-lists of the mail document, pure so they can be tested without a
/// WebView. Default-deny; every deviation is reviewed against TL;DR.MD.
/// </summary>
public static class MailViewerPolicy
{
    /// <summary>
    /// Web resource loads Allow falls back to block: media, workers, manifests,
    /// beacons and fetch can none of them reach the network this way.
    /// </summary>
    public static readonly IReadOnlySet<string> AllowedAfterConsent = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "Image", "Stylesheet", "Font",
    };

    public static MailResourceDecision Resource(string uri, string method, string context, bool imagesAllowed)
    {
        var target = (uri ?? "").Trim();
        // A null method counts as GET.
        var isGet = string.Equals(method ?? "GET", "GET", StringComparison.OrdinalIgnoreCase);

        if (IsDocument(target))
        {
            return new(isGet ? MailResourceAction.Document : MailResourceAction.Block);
        }

        // Inline parts are matched before the consent check, so embedded images show even with
        // remote images off; a non-GET keeps the index but is blocked.
        if (MailBodyDocument.InlineIndexOf(target) is { } inline)
        {
            return new(isGet ? MailResourceAction.Inline : MailResourceAction.Block, inline);
        }

        if (!imagesAllowed || !isGet)
        {
            return new(MailResourceAction.Block);
        }

        // The context is matched ignoring case, so "image" passes while "Media" or "Fetch" blocks.
        if (!AllowedAfterConsent.Contains(context ?? ""))
        {
            return new(MailResourceAction.Block);
        }

        // Relative URIs and other schemes, such as data: or ftp:, block here.
        if (!Uri.TryCreate(target, UriKind.Absolute, out var targetUri)
            || (targetUri.Scheme != Uri.UriSchemeHttps && targetUri.Scheme != Uri.UriSchemeHttp))
        {
            return new(MailResourceAction.Block);
        }

        return IsPrivateHost(targetUri)
            ? new(MailResourceAction.Block)
            : new(MailResourceAction.Allow);
    }

    public static MailNavigationDecision Navigation(
        string uri, bool userInitiated, string? linkText = null)
    {
        var target = (uri ?? "").Trim();
        if (IsDocument(target))
        {
            return new(MailNavigationAction.Allow);
        }

        // Script-driven or automatic navigations never reach the confirm step.
        if (!userInitiated)
        {
            return new(MailNavigationAction.Cancel);
        }

        var link = MailLinks.Classify(target, linkText);
        return link.Kind == MailLinkKind.Blocked
            ? new(MailNavigationAction.Cancel)
            : new(MailNavigationAction.Confirm, link);
    }

    /// <summary>
    /// The per-response headers of the body.
    /// </summary>
    public static string DocumentHeaders(bool imagesAllowed)
    {
        // Without consent, images, styles and fonts are limited to data: and the inline host; with
        // consent they may come from any source.
        var csp = imagesAllowed
            ? "default-src 'none'; img-src * data: https://mail-inline.invalid; style-src 'unsafe-inline' *; font-src * data:"
            : "default-src 'none'; img-src data: https://mail-inline.invalid; style-src 'unsafe-inline'; font-src data:";
        return "Content-Type: text/html; charset=utf-8"
            + "\r\nContent-Security-Policy: " + csp
            + "; script-src 'none'; object-src 'none'; frame-src 'none'; form-action 'none'; base-uri 'none'"
            + "\r\nReferrer-Policy: no-referrer"
            + "\r\nX-Content-Type-Options: nosniff"
            + "\r\nCache-Control: no-store";
    }

    public static bool IsDocument(string uri)
        => string.Equals(uri, "https://mail-body.invalid/", StringComparison.OrdinalIgnoreCase)
            || uri.StartsWith("https://mail-body.invalid/#", StringComparison.OrdinalIgnoreCase)
            || string.Equals(uri, "https://mail-body.invalid/".TrimEnd('/'), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The private/link-local/localhost ranges are not product navigation, so
    /// they reach no surface whatsoever (not even a confirm); probe and reader
    /// probes are made automatically from anywhere.
    /// </summary>
    private static bool IsPrivateHost(Uri u)
    {
        // Brackets around IPv6 literals and a trailing dot are stripped, so "LOCALHOST." becomes
        // "localhost".
        var host = u.IdnHost.Trim('[', ']').TrimEnd('.').ToLowerInvariant();
        if (host == "localhost" || host.EndsWith(".localhost", StringComparison.Ordinal)
            || host.EndsWith(".local", StringComparison.Ordinal)
            || host.EndsWith(".invalid", StringComparison.Ordinal)
            || host.EndsWith(".internal", StringComparison.Ordinal))
        {
            return true;
        }

        if (!IPAddress.TryParse(host, out var ip))
        {
            // A dotless name that is not an IP, such as "intranet", counts as private.
            return !host.Contains('.');
        }

        if (IPAddress.IsLoopback(ip))
        {
            return true;
        }

        if (ip.IsIPv4MappedToIPv6)
        {
            ip = ip.MapToIPv4();
        }

        if (ip.AddressFamily == AddressFamily.InterNetworkV6)
        {
            return ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || ip.IsIPv6UniqueLocal || ip.Equals(IPAddress.IPv6Any);
        }

        var bytes = ip.GetAddressBytes();
        return bytes[0] == 10 || bytes[0] == 127 || bytes[0] == 0
            || (bytes[0] == 169 && bytes[1] == 254)
            || (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31)
            || (bytes[0] == 192 && bytes[1] == 168)
            || (bytes[0] == 100 && bytes[1] >= 64 && bytes[1] <= 127);
    }
}
