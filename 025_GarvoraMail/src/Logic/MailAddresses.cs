using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Garvora.Mail.Logic;

/// <summary>
/// Address text as people type and headers carry it: <c>Name &lt;box@host&gt;</c> or a bare
/// address, in lists split by commas or semicolons.
/// </summary>
public static partial class MailAddresses
{
    /// <summary>The address alone: what sits in the angle brackets, else the whole text.</summary>
    public static string AddressOf(string? raw)
    {
        var text = (raw ?? "").Trim();
        var open = text.LastIndexOf('<');
        var close = text.LastIndexOf('>');
        return open >= 0 && close > open ? text[(open + 1)..close].Trim() : text;
    }

    /// <summary>The display name before the angle brackets, unquoted; "" for a bare address.</summary>
    public static string DisplayNameOf(string? raw)
    {
        var text = (raw ?? "").Trim();
        var open = text.LastIndexOf('<');
        return open > 0 ? text[..open].Trim().Trim('"', '\'').Trim() : "";
    }

    /// <summary>One local part, one @, and a dotted domain, with no spaces or brackets.</summary>
    public static bool LooksLikeEmail(string? address) => address is not null && Email().IsMatch(address.Trim());

    /// <summary>The entries of a recipient field, trimmed, empty ones dropped; a comma inside quotes
    /// or angle brackets does not split.</summary>
    public static IReadOnlyList<string> ParseRecipients(string? text)
    {
        var result = new List<string>();
        var current = new StringBuilder();
        bool quoted = false, bracketed = false;
        foreach (var c in text ?? "")
        {
            if (c == '"') quoted = !quoted;
            else if (c == '<') bracketed = true;
            else if (c == '>') bracketed = false;
            if (!quoted && !bracketed && c is ',' or ';' or '\n' or '\r')
            {
                Flush();
                continue;
            }
            current.Append(c);
        }
        Flush();
        return result;

        void Flush()
        {
            var entry = current.ToString().Trim();
            if (entry.Length > 0) result.Add(entry);
            current.Clear();
        }
    }

    /// <summary>The avatar letter: the first letter or digit, upper-cased; "?" when there is none.</summary>
    public static string Initial(string? who)
    {
        foreach (var c in who ?? "")
            if (char.IsLetterOrDigit(c)) return char.ToUpper(c, CultureInfo.CurrentCulture).ToString();
        return "?";
    }

    [GeneratedRegex(@"^[^@\s<>,;""]+@[^@\s<>,;""]+\.[^@\s<>,;"".]{2,}$")]
    private static partial Regex Email();
}
