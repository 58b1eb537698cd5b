/*
 * Maps numeric item codes to menu items across all categories for barcode search. Codes are
 * trimmed and must be 1 to 13 ASCII digits. A code carried by items with different Ids is dropped,
 * while one item listed in several categories keeps its code. Find rebuilds the map on each call.
 */
using Garvora.Orders.Hall;

namespace Garvora.Pos.Catalog;

/// <summary>Код позиции для поиска товара по штрихкоду. Код, указанный у нескольких разных позиций,
/// в поиске не участвует.</summary>
public static class PosItemCode
{
    public const int MaxLength = 13;

    /// <summary>Обрезает пробелы; null — пустая строка.</summary>
    public static string Normalize(string? raw) => raw?.Trim() ?? "";

    public static bool IsValid(string code) =>
        code.Length is >= 1 and <= MaxLength && code.All(c => c is >= '0' and <= '9');

    public static Dictionary<string, CdnMenuItem> CodeMap(IEnumerable<CdnCategory> categories)
    {
        var map = new Dictionary<string, CdnMenuItem>(StringComparer.Ordinal);
        var conflicts = new HashSet<string>(StringComparer.Ordinal);
        foreach (var c in categories)
            foreach (var i in c.Items)
            {
                var code = Normalize(i.PosCode);
                if (!IsValid(code)) continue;
                // The same Id just overwrites the entry, while a different Id marks the code;
                // marked codes are removed only after the loop, so a later repeat cannot add them
                // back.
                if (map.TryGetValue(code, out var other) && other.Id != i.Id) conflicts.Add(code); else map[code] = i;
            }
        foreach (var c in conflicts) map.Remove(c);
        return map;
    }

    public static CdnMenuItem? Find(IEnumerable<CdnCategory> categories, string raw) =>
        CodeMap(categories).GetValueOrDefault(Normalize(raw));
}
