namespace Garvora.Pos.Catalog;

/// <summary>
/// The 14 mandatory allergens and their glyphs. No icon pack is shipped — the glyph IS the icon. Codes come from the
/// API verbatim, so the OFF aliases below are folded on the way in.
/// </summary>
public static class Allergens
{
    /// <summary>OpenFoodFacts tag → the enum code the API uses. Unknown codes pass through unchanged.</summary>
    static readonly Dictionary<string, string> Aliases = new(StringComparer.Ordinal)
    {
        ["nuts"] = "tree-nuts", ["eggs"] = "egg", ["dairy"] = "milk", ["soy"] = "soybeans",
        ["shellfish"] = "crustaceans", ["sulphites"] = "sulphur-dioxide", ["contains_gluten"] = "gluten"
    };

    /// <summary>
    /// Keyed by canonical code only, so lookups must go through Canonical first; peanuts and
    /// tree-nuts share a glyph, as do soybeans and sesame.
    /// </summary>
    static readonly Dictionary<string, string> Emoji = new(StringComparer.Ordinal)
    {
        ["gluten"] = "🌾", ["crustaceans"] = "🦐", ["egg"] = "🥚", ["fish"] = "🐟", ["peanuts"] = "🥜",
        ["soybeans"] = "🌱", ["milk"] = "🥛", ["tree-nuts"] = "🥜", ["celery"] = "🥬", ["mustard"] = "🌶️",
        ["sesame"] = "🌱", ["sulphur-dioxide"] = "🧪", ["lupin"] = "🌿", ["molluscs"] = "🐚"
    };

    /// <summary>The canonical code for a raw one (trimmed, lower-cased, OFF alias folded to the enum code).</summary>
    public static string Canonical(string code)
    {
        // Trim before lower-casing so " Nuts " folds to "nuts" and then to "tree-nuts"; a blank
        // input becomes an empty string, which Normalize drops.
        var c = code.Trim().ToLowerInvariant();
        // Aliases are applied once, not chained, so an alias target must already be a canonical
        // code.
        return Aliases.GetValueOrDefault(c) ?? c;
    }

    /// <summary>The glyph for a code, or a warning sign for one outside the 14 (never blank).</summary>
    public static string EmojiOf(string code) => Emoji.GetValueOrDefault(Canonical(code)) ?? "⚠️";

    /// <summary>Canonicalised and de-duplicated (first-seen order, preserving the API's order), blanks dropped.</summary>
    public static IReadOnlyList<string> Normalize(IEnumerable<string> codes)
        => codes.Select(Canonical).Where(c => c.Length > 0).Distinct().ToList();

    /// <summary>A display label for a code: the organisation's translated name when one exists, else the canonical
    /// English key.</summary>
    public static string Label(string code, IReadOnlyDictionary<string, string> names)
    {
        // Names are looked up by the canonical code, so the names map must be keyed the same way
        // as the Emoji table.
        var c = Canonical(code);
        return names.GetValueOrDefault(c) ?? c;
    }
}
