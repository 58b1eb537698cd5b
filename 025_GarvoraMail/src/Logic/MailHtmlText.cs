/*
 * Reduces an html body to plain text through a fixed series of regex passes, and tests whether a
 * string looks like markup. ToText first removes non-content elements and comments. It then turns
 * each outermost blockquote into ">"-prefixed lines by running itself on the quote's inner html.
 * Next, line breaks, list items and block tags become newlines, and only after that is every
 * remaining tag stripped. Entities are decoded near the end, so a decoded "<" cannot be taken for
 * a tag.
 */
using System.Net;
using System.Text.RegularExpressions;

namespace Garvora.Mail.Logic;

/// <summary>
/// A message's words recovered from its html part, for a message that
/// says nothing in "text".
/// </summary>
public static partial class MailHtmlText
{
    /// <summary>Whether the words read as markup: a known tag opening or closing somewhere in them.</summary>
    public static bool LooksLikeHtml(string? text) => text is not null && LooksHtml().IsMatch(text);
    /// <summary>The message's words, laid out the way the writer did: blank lines where paragraphs ended, one line per quoted step, bullets kept.</summary>
    /// <param name="html">A document or a fragment; something without tags has nothing to tell from.</param>
    public static string ToText(string? html)
    {
        // Null or empty input gives an empty string.
        if (string.IsNullOrEmpty(html)) return "";
        // Scripts, styles, the head and comments never come out as words.
        var text = Dropped().Replace(html, "");
        text = Comment().Replace(text, "");
        // Quotes keep their lines and reach the quoted text as quotes.
        text = QuoteBlock().Replace(text, m => "\n" + WebUtility.HtmlEncode(QuoteLines(ToText(m.Groups[1].Value))) + "\n");
        text = LineBreak().Replace(text, "\n");
        // Each list item starts a new line with a bullet.
        text = ListItem().Replace(text, "\n• ");
        text = BlockOpenOrClose().Replace(text, "\n");
        // Any tag still left, known or not, is dropped with no break in its place.
        text = AnyTag().Replace(text, "");
        // Non-breaking spaces become ordinary spaces, so the space collapse and the trims treat
        // them alike.
        text = WebUtility.HtmlDecode(text).Replace('\u00A0', ' ');
        text = Spaces().Replace(text, " ");
        // Trimming each line removes the spaces left where tags sat next to breaks.
        var lines = text.Split('\n').Select(l => l.Trim());
        var joined = string.Join("\n", lines);
        // Three or more newlines collapse to a single blank line: "a\n\n\n\nb" becomes "a\n\nb".
        return ManyBreaks().Replace(joined, "\n\n").Trim();
    }

    /// <summary>Every line gets its quote mark, blank one included.</summary>
    static string QuoteLines(string text) =>
        string.Join("\n", text.Split('\n').Select(l => l.Length > 0 ? "> " + l : ">"));

    /// <summary>
    /// Only the listed tag names match, opening or closing, so text such as "a &lt; b" does not
    /// read as html.
    /// </summary>
    [GeneratedRegex(@"</?(html|body|head|p|div|br|table|span|a|b|i|blockquote|ul|ol|li|h[1-6]|meta|style)\b[^<>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex LooksHtml();

    [GeneratedRegex(@"<\s*(script|style|head|title|template|noscript)\b[^>]*>.*?<\s*/\s*\1\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex Dropped();
    [GeneratedRegex(@"<!--.*?-->", RegexOptions.Singleline)]
    private static partial Regex Comment();
    [GeneratedRegex(@"<\s*br\s*/?\s*>", RegexOptions.IgnoreCase)]
    private static partial Regex LineBreak();
    [GeneratedRegex(@"<\s*li\b[^>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex ListItem();
    [GeneratedRegex(@"<\s*/?\s*(p|div|tr|table|ul|ol|h[1-6]|section|article|header|footer|pre|hr)\b[^>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex BlockOpenOrClose();
    /// <summary>
    /// Balancing groups: each nested opening blockquote pushes d and each inner close pops it.
    /// (?(d)(?!)) fails while any remain open, so the match is the outer quote with its nested
    /// quotes inside.
    /// </summary>
    [GeneratedRegex(@"<\s*blockquote\b[^>]*>((?>(?!<\s*/?\s*blockquote\b).|<\s*blockquote\b[^>]*>(?<d>)|<\s*/\s*blockquote\s*>(?<-d>))*(?(d)(?!)))<\s*/\s*blockquote\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex QuoteBlock();
    [GeneratedRegex(@"<[^>]*>", RegexOptions.Singleline)]
    private static partial Regex AnyTag();
    /// <summary>
    /// Newlines are not in the class, so collapsing spaces never joins lines.
    /// </summary>
    [GeneratedRegex(@"[ \t\f\v]+")]
    private static partial Regex Spaces();
    [GeneratedRegex(@"\n{3,}")]
    private static partial Regex ManyBreaks();
}
