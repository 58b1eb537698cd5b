/*
 * Trimming and blank checks that decide whitespace by IsWhitespace's own rule rather than
 * char.IsWhiteSpace.
 */
using System.Globalization;

namespace Garvora.Pos.Scan;

/// <summary>Строковые операции с семантикой пробелов Kotlin (<c>Char.isWhitespace</c>).</summary>
internal static class KotlinText
{
    public static bool IsWhitespace(char c)
    {
        // Tab through carriage return and U+001C to U+001F count as whitespace, while U+0085,
        // which char.IsWhiteSpace accepts, does not; U+00A0 matches below as a space separator.
        if (c is >= '\t' and <= '\r' or >= '\u001C' and <= '\u001F') return true;
        return char.GetUnicodeCategory(c) is UnicodeCategory.SpaceSeparator
            or UnicodeCategory.LineSeparator
            or UnicodeCategory.ParagraphSeparator;
    }

    public static string Trim(string s)
    {
        var start = 0;
        var end = s.Length - 1;
        while (start <= end && IsWhitespace(s[start])) start++;
        while (end >= start && IsWhitespace(s[end])) end--;
        // Returns the same instance when nothing is cut; an all-whitespace string leaves end at
        // start - 1 and gives an empty string.
        return start != 0 || end != s.Length - 1 ? s.Substring(start, end - start + 1) : s;
    }

    public static bool IsBlank(string? s)
    {
        if (s is null) return true;
        foreach (var c in s)
            if (!IsWhitespace(c)) return false;
        return true;
    }

    public static string? TrimToNull(string? s)
    {
        if (s is null) return null;
        var t = Trim(s);
        return t.Length > 0 ? t : null;
    }
}
