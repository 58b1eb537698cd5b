using System.Globalization;
using System.Text;
using Garvora.Orders.Hall;

namespace Garvora.Pos.Catalog;

/// <summary>The menu's text search: a query and an item's searchable text compared in one
/// folded form (lower case, no accents, ё as е, single spaces).</summary>
public static class MenuSearch
{
    /// <summary>The folded form of a text; empty for null or blank.</summary>
    public static string Normalize(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        var sb = new StringBuilder(text.Length);
        foreach (var ch in text.Trim().ToLowerInvariant().Replace('ё', 'е').Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark) continue;
            if (char.IsWhiteSpace(ch)) { if (sb.Length > 0 && sb[^1] != ' ') sb.Append(' '); }
            else sb.Append(ch);
        }
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>Whether a name holds the query, both folded; a blank query matches nothing.</summary>
    public static bool Matches(string? name, string? query)
    {
        var q = Normalize(query);
        return q.Length > 0 && Normalize(name).Contains(q, StringComparison.Ordinal);
    }

    /// <summary>Item id → the item's searchable text (name and POS code), folded.</summary>
    public static IReadOnlyDictionary<string, string> BuildIndex(IEnumerable<CdnCategory> categories)
    {
        var index = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var item in categories.SelectMany(c => c.Items))
            index.TryAdd(item.Id, Normalize(item.Name + " " + item.PosCode));
        return index;
    }
}
