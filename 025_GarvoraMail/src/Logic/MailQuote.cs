/*
 * Builds the quoted original for replies and forwards, in both plain and html form. Both forms
 * start the same way: HeaderLine fills the caller's template tokens {date} and {sender}. BodyText
 * then picks the plain text or text recovered from html, normalises line endings and caps the
 * result at MaxChars. PlainQuote puts ">" before each body line. HtmlQuote encodes the header into
 * a paragraph and wraps the body, converted by TextToHtml, in a blockquote. Both return an empty
 * string when neither the header nor the body has content.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Garvora.Mail.Api;

namespace Garvora.Mail.Logic;

/// <summary>
/// Reply and Forward carry the original in a quote. The quote keeps the
/// sender's words and drops their markup.
/// </summary>
public static partial class MailQuote
{
    /// <summary>The most of an original this client will restate; past this it is cut off.</summary>
    public const int MaxChars = 40000;
    /// <summary>Who sent it: the display name where one is given, the address always.</summary>
    public static string Sender(string? from)
    {
        var address = MailAddresses.AddressOf(from);
        var name = MailAddresses.DisplayNameOf(from);
        // With no address the display name alone is returned, possibly empty. A name equal to the
        // address is not repeated, so the result is either "Name <address>" or just the address.
        return address.Length == 0
            ? name
            : name.Length > 0 && name != address ? $"{name} <{address}>" : address;
    }

    /// <summary>The locale's line that opens a quote, "" when there is nothing to say.</summary>
    public static string HeaderLine(MailMessageMeta meta, string template, MailDateFormat dates)
    {
        var date = dates.Full(meta.Date);
        var sender = Sender(meta.From);
        // The template is used only when at least one of the date or sender has content.
        if (date.Length == 0 && sender.Length == 0) return "";
        // With no date, the placeholder, its surrounding spaces and one following comma-like mark
        // become a single space. So "On {date}, {sender} wrote:" reads "On Sender wrote:". The
        // sender token is filled in either case.
        return (date.Length > 0 ? template.Replace("{date}", date) : DatePlaceholder().Replace(template, " "))
            .Replace("{sender}", sender)
            .Trim();
    }

    /// <summary>The original's words, text taken from the html where it is all there is.</summary>
    public static string BodyText(string? text, string? html)
    {
        var given = (text ?? "").Trim();
        // Text is used as given only when it is non-empty and shows no known tag. Text that looks
        // like markup is converted instead, and empty text falls back to converting the html part.
        var words = (given.Length > 0 && !MailHtmlText.LooksLikeHtml(given) ? given : MailHtmlText.ToText(given.Length > 0 ? given : html))
            .Replace("\r\n", "\n").Replace('\r', '\n').Trim();
        // Longer text is cut at MaxChars characters, trailing whitespace is trimmed, and then a
        // newline and an ellipsis are added.
        return words.Length <= MaxChars ? words : words[..MaxChars].TrimEnd() + "\n…";
    }

    /// <summary>The plain quote: a ">" before every line, which is what the recipient's other clients collapse.</summary>
    public static string PlainQuote(MailMessage message, string template, MailDateFormat dates)
    {
        var header = HeaderLine(message.Meta, template, dates);
        var body = BodyText(message.Text, message.Html);
        if (header.Length == 0 && body.Length == 0) return "";
        var quoted = new StringBuilder();
        if (header.Length > 0) quoted.Append(header).Append('\n');
        foreach (var line in body.Split('\n'))
            quoted.Append(line.Length > 0 ? "> " : ">").Append(line).Append('\n');
        // Only the final newlines go; the builder always ends each line with one.
        return quoted.ToString().TrimEnd('\n');
    }

    /// <summary>The html quote a recipient on another client collapses as a block.</summary>
    public static string HtmlQuote(MailMessage message, string template, MailDateFormat dates)
    {
        var header = HeaderLine(message.Meta, template, dates);
        var body = BodyText(message.Text, message.Html);
        if (header.Length == 0 && body.Length == 0) return "";
        var quoted = new StringBuilder();
        // The header is encoded because a sender in the form "Name <address>" carries angle
        // brackets.
        if (header.Length > 0) quoted.Append("<p>").Append(WebUtility.HtmlEncode(header)).Append("</p>");
        // An empty body still leaves an empty paragraph inside the blockquote.
        quoted.Append("<blockquote>")
            .Append(body.Length > 0 ? TextToHtml(body) : "<p></p>")
            .Append("</blockquote>");
        return quoted.ToString();
    }

    /// <summary>Split into paragraphs that keep their breaks.</summary>
    public static string TextToHtml(string text)
    {
        var html = new StringBuilder();
        // Paragraphs split on blank lines, including lines that hold only spaces or tabs. Only
        // "\r\n" is normalised here.
        foreach (var paragraph in ParagraphSplit().Split(text.Replace("\r\n", "\n").Trim()))
        {
            // A paragraph made only of whitespace adds nothing.
            if (paragraph.Trim().Length == 0) continue;
            // Each line is encoded on its own, and the remaining single line breaks become <br>.
            html.Append("<p>")
                .Append(string.Join("<br>", paragraph.Split('\n').Select(WebUtility.HtmlEncode)))
                .Append("</p>");
        }
        return html.ToString();
    }

    /// <summary>Where the date sat: the quote needs neither the placeholder nor the comma a sentence wraps around it.</summary>
    [GeneratedRegex(@"\s*\{date\}\s*[,،，、]?\s*")]
    private static partial Regex DatePlaceholder();

    /// <summary>The paragraph separator: a blank line with any spaces in it.</summary>
    [GeneratedRegex(@"\n[ \t]*\n")]
    private static partial Regex ParagraphSplit();
}
