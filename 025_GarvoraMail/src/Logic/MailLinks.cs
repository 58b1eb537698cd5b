using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Garvora.Mail.Logic;

/// <summary>What a message link will do when opened.</summary>
/// <param name="TextMismatch">
/// True when the visible text looks like a different address or site than the target,
/// the oldest phishing trick there is. A warning, never a block - some mail is honest.
/// </param>
public sealed record MailLink(
    MailLinkKind Kind,
    string Href,
    string Host,
    string Target,
    bool TextMismatch);

/// <summary>
/// What happens to a URI once a reader selects a link inside a mail body.
///
/// A message is hostile input, so only web links, mail addresses and phone numbers get
/// through; everything else is blocked. <c>mailto:</c> is handed to the app's composer.
///
/// Pure: the UI turns the verdict into an app action.
/// </summary>
public static partial class MailLinks
{
    /// <summary>
    /// Classifies one href taken from message HTML, with the link's visible text when known.
    /// </summary>
    public static MailLink Classify(string? href, string? linkText = null)
    {
        // A null href reads as empty and ends up Blocked.
        var h = (href ?? "").Trim();

        if (h.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
        {
            // The address to act on, not the percent-encoded defaults bag that rides along.
            var addr = Unescape(h[7..].Split('?', 2)[0]).Split(',', 2)[0].Trim();
            return new MailLink(
                MailAddresses.LooksLikeEmail(addr) ? MailLinkKind.Compose : MailLinkKind.Blocked,
                h, "", addr, false);
        }

        if (h.StartsWith("tel:", StringComparison.OrdinalIgnoreCase))
        {
            // Everything but digits, +, # and * is dropped: "tel:+1%20(555)%20010" gives
            // "+1555010".
            var number = TelChars().Replace(Unescape(h[4..]), "");
            // A number with fewer than three digits is not worth dialling.
            return new MailLink(
                number.Count(char.IsDigit) >= 3 ? MailLinkKind.Call : MailLinkKind.Blocked,
                h, "", number, false);
        }

        // Only absolute http(s) URIs with a host pass; relative links and every other scheme fall
        // through to Blocked.
        if (Uri.TryCreate(h, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
            && uri.Host.Length > 0)
        {
            // The punycode form, so look-alike letters show as what they are.
            var host = uri.IdnHost;
            // Href and Target are the URI as Uri normalized it, not the raw text.
            return new MailLink(
                MailLinkKind.Web, uri.AbsoluteUri, host, uri.AbsoluteUri,
                Mismatch(linkText, host));
        }

        return new MailLink(MailLinkKind.Blocked, h, "", "", false);
    }

    private static string Unescape(string s)
    {
        try
        {
            // If unescaping throws, the raw text is used rather than failing the classification.
            return Uri.UnescapeDataString(s);
        }
        catch (UriFormatException)
        {
            return s;
        }
    }

    /// <summary>
    /// Text that is itself a site and points somewhere else. Only text that reads as a
    /// host is compared: ordinary sentences name no destination.
    /// </summary>
    private static bool Mismatch(string? text, string host)
    {
        static string Bare(string s) => s.StartsWith("www.", StringComparison.Ordinal) ? s[4..] : s;

        var t = (text ?? "").Trim();
        if (t.Length == 0)
        {
            return false;
        }

        // Only text that is a host, optionally with a scheme and a path, is compared.
        var m = HostLike().Match(t);
        if (!m.Success)
        {
            return false;
        }

        // Lower-cased before mapping so the comparison with the host ignores case.
        var named = m.Groups[1].Value.ToLowerInvariant();
        try
        {
            named = new IdnMapping().GetAscii(named);
        }
        catch (ArgumentException)
        {
            // Mixed scripts the mapping rejects are themselves the spoof.
            return true;
        }

        // www is the web's default host; it is not the destination.
        var a = Bare(named);
        // "example.com" over a link to mail.example.com matches; over example.com.other.net it is
        // flagged, since that host does not end in ".example.com".
        var b = Bare(host.ToLowerInvariant());
        // A link to a subdomain of the named host is the same destination.
        return a != b && !b.EndsWith("." + a, StringComparison.Ordinal);
    }

    [GeneratedRegex(@"[^0-9+#*]")]
    private static partial Regex TelChars();

    // Conservative on purpose: no spaces, so ordinary sentences do not read as
    // destinations and nag.
    [GeneratedRegex(@"^(?:https?://)?((?:[\p{L}\p{N}-]+\.)+[\p{L}]{2,})(?:[/:?#].*)?$",
        RegexOptions.IgnoreCase)]
    private static partial Regex HostLike();
}
