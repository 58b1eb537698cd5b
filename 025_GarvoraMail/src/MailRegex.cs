using System.Text.RegularExpressions;

namespace Garvora.Mail;

/// <summary>
/// Pre-compiled, source-generated regex patterns used by
/// <see cref="HtmlToText"/>.
/// </summary>
internal static partial class MailRegex
{
    /// <summary>
    /// Matches blockquote elements and their content. Used as the
    /// first sweep of the reply/forward trim.
    /// </summary>
    [GeneratedRegex(@"<\s*blockquote\b[^>]*>(.*?)<\s*/\s*blockquote\s*>",
        RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    public static partial Regex Blockquote { get; }

    /// <summary>
    /// Tag matcher used by the structural fallback, in the form
    /// <c>&lt;[^&gt;]*&gt;</c>.
    /// </summary>
    [GeneratedRegex(@"<[^>]*>", RegexOptions.Singleline)]
    public static partial Regex Tags { get; }

    /// <summary>
    /// Matches runs of horizontal whitespace (space, tab, vertical
    /// tab, form feed) without spanning newlines.
    /// </summary>
    [GeneratedRegex(@"[ \t\f\v]+")]
    public static partial Regex HorizontalWhitespace { get; }

    /// <summary>
    /// Matches runs of three or more consecutive newlines.
    /// </summary>
    [GeneratedRegex(@"\n{3,}")]
    public static partial Regex NewlineRuns { get; }
}
