using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Garvora.Mail.Api;

namespace Garvora.Mail.Logic;

/// <summary>
/// Turns a message into the document shown in the body frame.
///
/// The message never renders bare: it is sanitized (active content stripped), its
/// <c>cid:</c> references are pointed at the app-served inline host, and it is wrapped in
/// a self-contained HTML document whose Content-Security-Policy keeps remote content out
/// until the reader allows it.
///
/// Kept pure so the policy is testable.
/// </summary>
public static partial class MailBodyDocument
{
    /// <summary>The one host assets may use inside the message before the reader allows remote content.</summary>
    public const string InlineHost = "mail-inline.invalid";

    /// <summary>Base URL the generated document is loaded under.</summary>
    public const string DocumentUrl = "https://mail-body.invalid/";

    /// <summary>Prefix the app intercepts to serve an inline asset: <c>{N}</c> is its index.</summary>
    public const string InlinePrefix = "https://" + InlineHost + "/";

    /// <summary>
    /// Strongest CSP a self-contained message allows: data and inline-host assets only,
    /// no remote image, style or font.
    /// </summary>
    public const string CspBlocked =
        "default-src 'none'; img-src data: https://" + InlineHost +
        "; style-src 'unsafe-inline'; font-src data:";

    /// <summary>
    /// CSP once the reader allows remote content: remote images, styles and fonts. Script
    /// stays off.
    /// </summary>
    public const string CspAllowed =
        "default-src 'none'; img-src * data: https://" + InlineHost +
        "; style-src 'unsafe-inline' *; font-src * data:";

    /// <summary>Layout rules that fit a message to the frame.</summary>
    public const string FitCss =
        "html,body{margin:0;padding:0;overflow-wrap:anywhere;word-break:normal;" +
        "-webkit-text-size-adjust:100%}" +
        "body{padding:12px 16px}" +
        "img,video{max-width:100%!important;height:auto!important}" +
        "table{max-width:100%!important;width:auto!important}" +
        "td,th{word-break:break-word}" +
        "pre{white-space:pre-wrap}" +
        "pre.mail-text{font-family:inherit;margin:0}";

    /// <summary>
    /// Builds the document for a message body.
    /// </summary>
    /// <param name="message">The message the body belongs to.</param>
    /// <param name="inline">Its inline image set, used to resolve <c>cid:</c> references.</param>
    /// <param name="imagesAllowed">
    /// True once the reader has allowed remote content for this message; selects the CSP.
    /// </param>
    public static string Build(MailMessage message, MailInlineImages inline, bool imagesAllowed)
    {
        // Content-IDs are normalized on both sides, so "cid:%3CLogo%3E" and "cid:logo" reach the
        // same asset.
        var map = CidMap(message, inline);
        var html = message.Html;
        string body;
        var styles = "";
        // Whitespace-only HTML counts as none, and the plain-text body is shown instead.
        if (!string.IsNullOrWhiteSpace(html))
        {
            // The whole message is sanitized before its head is split off, so style blocks copied
            // into the new head have already lost scripts and embedding tags.
            var safe = Sanitize(html);
            // Only style blocks survive from the message's head, and everything else there is
            // dropped, so the message cannot add a base, meta or link next to the policy.
            styles = string.Concat(StyleBlock().Matches(HeadPart(safe)).Select(m => m.Value));
            body = BodyPart(safe);
            body = CidRef().Replace(body, m =>
            {
                var cid = NormalizeCid(m.Groups[2].Value);
                return map.TryGetValue(cid, out var idx)
                    ? m.Groups[1].Value + InlinePrefix + idx
                    : m.Groups[1].Value + "about:blank";
            });
        }
        else
        {
            // Encoded and kept in pre so line breaks show and no markup in the text takes effect.
            // Null text gives an empty block.
            body = "<pre class=\"mail-text\">" + WebUtility.HtmlEncode(message.Text ?? "") + "</pre>";
        }

        // 1024 roughly covers the fixed shell; a longer document only grows the buffer.
        var doc = new StringBuilder(body.Length + 1024);
        doc.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\">");
        // A CSP meta only governs what follows it, so it comes before the message's styles.
        doc.Append("<meta http-equiv=\"Content-Security-Policy\" content=\"")
           .Append(imagesAllowed ? CspAllowed : CspBlocked).Append("\">");
        doc.Append("<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">");
        // Keeps the document address out of requests to remote hosts.
        doc.Append("<meta name=\"referrer\" content=\"no-referrer\">");
        // The message's own styles follow FitCss and win equal-weight conflicts, but the
        // !important sizing rules still hold.
        doc.Append("<style>").Append(FitCss).Append("</style>");
        doc.Append(styles);
        // dir="auto" lets a right-to-left message lay out from its own text.
        doc.Append("</head><body><div dir=\"auto\">").Append(body).Append("</div></body></html>");
        return doc.ToString();
    }

    /// <summary>
    /// True when the raw body asks for a resource on a remote host, the reason images need
    /// a reader decision before they are fetched.
    /// </summary>
    public static bool HasRemoteContent(string? html)
        => !string.IsNullOrEmpty(html) && RemoteRef().IsMatch(html);

    /// <summary>
    /// The inline-image index named by an app-intercepted URL, or <c>null</c> when the URL is
    /// not on the inline host or names no index.
    /// </summary>
    public static int? InlineIndexOf(string? url)
    {
        if (url is null || !url.StartsWith(InlinePrefix, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        var rest = url[InlinePrefix.Length..];
        // Anything after the index is ignored, so ".../4?x=1#y" and ".../4/a.png" both give 4.
        var cut = rest.IndexOfAny(['?', '#', '/']);
        if (cut >= 0)
        {
            rest = rest[..cut];
        }
        // NumberStyles.None accepts digits only, with no sign or spaces, so an index is never
        // negative. Empty or overflowing text gives null.
        return int.TryParse(rest, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : null;
    }

    /// <summary>
    /// Normalizes a Content-ID the way every place that reads one must: without its
    /// <c>&lt;&gt;</c>, percent-decoded, trimmed and lower-cased.
    /// </summary>
    public static string NormalizeCid(string? cid)
        => WebUtility.UrlDecode((cid ?? "").Trim().Trim('<', '>')).Trim().ToLowerInvariant();

    /// <summary>
    /// Content-ID to index, over every asset the message can answer a <c>cid:</c> reference
    /// with. Inline images win over attachments with the same Content-ID.
    /// </summary>
    internal static Dictionary<string, int> CidMap(MailMessage message, MailInlineImages? inline)
    {
        // Ordinal keys, since NormalizeCid has already folded case.
        var map = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var a in message.Attachments)
        {
            if (!string.IsNullOrEmpty(a.ContentId))
            {
                // TryAdd keeps the first attachment when several share a Content-ID.
                map.TryAdd(NormalizeCid(a.ContentId), a.Index);
            }
        }
        // With no inline set, attachments alone answer cid: references.
        foreach (var img in inline?.Items ?? new List<MailInlineImage>())
        {
            if (img.ContentId.Length > 0)
            {
                // The indexer overwrites, which is how inline images win; attachments must be
                // added first.
                map[NormalizeCid(img.ContentId)] = img.Index;
            }
        }
        return map;
    }

    /// <summary>
    /// Removes active content: scripts, embedding and document-level tags, inline event
    /// handlers, and <c>javascript:</c>/<c>vbscript:</c>/<c>data:text/html</c> targets.
    /// </summary>
    internal static string Sanitize(string html)
    {
        // Script blocks go with their contents; the later passes strip only tags and attributes,
        // not the text between them.
        // The passes repeat until nothing changes, so removing one tag cannot join the text
        // around it into another.
        var outp = html;
        string prev;
        do
        {
            prev = outp;
            outp = ScriptBlock().Replace(outp, "");
            // Only the tags are removed, so content between an opening and closing form or object tag
            // stays as ordinary markup.
            outp = DangerousTag().Replace(outp, "");
            // A handler goes with its value, quoted or bare: ` onclick="x()"` is removed entirely.
            outp = EventAttr().Replace(outp, "");
            // Group 1 is the attribute name and its '=', kept so the replacement is a valid
            // quoted value.
            outp = JsUrl().Replace(outp, "$1\"about:blank\"");
        } while (outp != prev);
        return outp;
    }

    private static string HeadPart(string html)
    {
        var m = Head().Match(html);
        return m.Success ? m.Groups[1].Value : "";
    }

    private static string BodyPart(string html)
    {
        // A body without a closing tag runs to the end of the input.
        var m = Body().Match(html);
        if (m.Success)
        {
            return m.Groups[1].Value;
        }
        // No body element: strip any document shell and use what remains.
        var withoutHead = Head().Replace(html, "");
        return DocShell().Replace(withoutHead, "");
    }

    /// <summary>
    /// The second alternative removes a script tag that has no closing tag.
    /// </summary>
    [GeneratedRegex(@"<\s*script\b[^>]*>.*?<\s*/\s*script\s*>|<\s*script\b[^>]*/?>",
        RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex ScriptBlock();

    [GeneratedRegex(@"<\s*(base|meta|link|iframe|frame|frameset|object|embed|applet|form|portal)\b[^>]*>|" +
                    @"<\s*/\s*(iframe|frame|frameset|object|applet|form|portal)\s*>",
        RegexOptions.IgnoreCase)]
    private static partial Regex DangerousTag();

    /// <summary>
    /// Leading whitespace is required, so "on" inside a tag or attribute name is not matched.
    /// </summary>
    [GeneratedRegex(@"\s+on[a-z]+\s*=\s*(""[^""]*""|'[^']*'|[^\s>]+)",
        RegexOptions.IgnoreCase)]
    private static partial Regex EventAttr();

    [GeneratedRegex(@"(\b(?:href|src|action|formaction|xlink:href)\s*=\s*)(""\s*(?:javascript|vbscript|data:text/html)[^""]*""|'\s*(?:javascript|vbscript|data:text/html)[^']*')",
        RegexOptions.IgnoreCase)]
    private static partial Regex JsUrl();

    [GeneratedRegex(@"<\s*head\b[^>]*>(.*?)<\s*/\s*head\s*>",
        RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex Head();

    [GeneratedRegex(@"<\s*body\b[^>]*>(.*?)(?:<\s*/\s*body\s*>|$)",
        RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex Body();

    [GeneratedRegex(@"<!DOCTYPE[^>]*>|<\s*/?\s*html\b[^>]*>|<\s*/?\s*body\b[^>]*>",
        RegexOptions.IgnoreCase)]
    private static partial Regex DocShell();

    [GeneratedRegex(@"<\s*style\b[^>]*>.*?<\s*/\s*style\s*>",
        RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex StyleBlock();

    /// <summary>
    /// The match stops at a quote, whitespace, ")" or "&gt;", so the closing quote or paren stays
    /// in place.
    /// </summary>
    [GeneratedRegex(@"((?:\bsrc|\bbackground|\bhref)\s*=\s*[""']?|url\(\s*[""']?)cid:([^""'\s)>]+)",
        RegexOptions.IgnoreCase)]
    private static partial Regex CidRef();

    /// <summary>
    /// Only loads count, through src, background, srcset or CSS url(); a plain remote href does
    /// not.
    /// </summary>
    [GeneratedRegex(@"(?:\bsrc|\bbackground|\bsrcset)\s*=\s*[""']?\s*https?://|url\(\s*[""']?\s*https?://",
        RegexOptions.IgnoreCase)]
    private static partial Regex RemoteRef();
}
