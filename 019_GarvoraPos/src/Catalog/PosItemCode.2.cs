using Garvora.Orders.Hall;

namespace Garvora.Pos.Catalog;

/// <summary>
/// POS item code — a printable, scannable identity for a <see cref="CdnMenuItem"/>, looked up
/// through <see cref="CdnMenuItem.PosCode"/>.
///
/// The 13-digit cap matches the EAN-13 shape, so codes already printed on packaged goods fit.
/// Any digit string up to the cap is accepted, so a shorter house scheme keeps working.
/// </summary>
public static class PosItemCode
{
    /// <summary>Hard cap on a code's length.</summary>
    public const int MaxLength = 13;

    /// <summary>Trim only — the code has no letter case, so nothing is folded.</summary>
    public static string Normalize(string raw) => raw?.Trim() ?? "";

    /// <summary>
    /// A code this POS honours: non-empty, at most <see cref="MaxLength"/> long, and digits only.
    /// </summary>
    public static bool IsValid(string code) =>
        code.Length is >= 1 and <= MaxLength && code.All(c => c is >= '0' and <= '9');

    /// <summary>
    /// <see cref="Normalize"/>d <see cref="CdnMenuItem.PosCode"/> → item for every valid code. An
    /// empty or invalid code is skipped; a code shared by two DIFFERENT items is dropped from the
    /// map rather than picked at random. When the same item appears again under one code, the
    /// later entry replaces the earlier one.
    /// </summary>
    public static Dictionary<string, CdnMenuItem> CodeMap(IEnumerable<CdnCategory> categories)
    {
        // Valid codes are digits only, so an ordinal comparison matches exactly what a scanner
        // reads.
        var map = new Dictionary<string, CdnMenuItem>(StringComparer.Ordinal);
        var shared = new HashSet<string>(StringComparer.Ordinal);
        foreach (var category in categories)
            foreach (var item in category.Items)
            {
                // A null PosCode normalizes to an empty string, which IsValid rejects, so IsValid
                // never receives null here.
                var code = Normalize(item.PosCode);
                if (!IsValid(code)) continue;
                // Each item is compared with the item already stored under the code. Once a code
                // is in shared it stays there, so it is dropped even if later entries repeat the
                // stored item.
                if (map.TryGetValue(code, out var first) && first.Id != item.Id)
                    shared.Add(code);
                else map[code] = item;   // same dish → plain override, no ambiguity
            }
        // Removal waits until every item is seen: dropping a code mid-loop would let a later,
        // third item claim it again as if it were unique.
        foreach (var code in shared) map.Remove(code);
        return map;
    }

    /// <summary>The sellable whose code this is, or null.</summary>
    public static CdnMenuItem? Find(IEnumerable<CdnCategory> categories, string raw)
        => CodeMap(categories).GetValueOrDefault(Normalize(raw));
}
