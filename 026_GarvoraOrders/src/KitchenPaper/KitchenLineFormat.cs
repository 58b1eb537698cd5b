using System.Collections.Frozen;

namespace Garvora.Orders.KitchenPaper;

/// <summary>
/// The kitchen ticket's shared named-line construction — the unit every
/// station print path consumes, so the ticket can't carry the name without
/// the variants/add-ons. Empty segments are dropped AND <b>cleaned first,
/// then counted</b>. Order is options → variants → add-ons → combo
/// selections → inputs → weight → allergens → diets. Typed sections carry
/// display glyphs: combo ▸, add-on +, input ✎, weight ⚖.
/// </summary>
public static class KitchenLineFormat
{
    public const string ComboPrefix = "▸ ";
    public const string AddonPrefix = "+ ";
    public const string InputPrefix = "✎ ";
    public const string WeightPrefix = "⚖ ";
    public const string NotePrefix = "! ";

    /// <summary>null → ""; otherwise a JS-style trim over ECMAScript
    /// WhiteSpace + LineTerminator (U+FEFF included); other control
    /// characters stay content.</summary>
    internal static string Clean(string? s) => s is null ? "" : JsTrim(s);

    // ECMAScript WhiteSpace and LineTerminator characters.
    private static readonly char[] JsSpaces =
    [
        '\t', '\n', '\v', '\f', '\r', ' ', '\u00a0', '\u1680', '\u2000', '\u2001',
        '\u2002', '\u2003', '\u2004', '\u2005', '\u2006', '\u2007', '\u2008',
        '\u2009', '\u200a', '\u2028', '\u2029', '\u202f', '\u205f', '\u3000', '\ufeff',
    ];

    /// <summary>
    /// Trims only the ends. Unlike the parameterless Trim, U+FEFF is removed and U+0085 is kept.
    /// </summary>
    internal static string JsTrim(string s) => s.Trim(JsSpaces);

    /// <summary>Ticket line: a small qty prefix and the product title.</summary>
    public static string FormatLineName(string name, double qty) =>
        (double.IsFinite(qty) && qty > 0 ? KitchenJs.Num(qty) : "1") + "x " + Clean(name);

    /// <summary>The picks under the name, in order, each cleaned: options,
    /// variants, add-ons (+), combo selections (▸), inputs (✎), the rounded
    /// weight (⚖) and the allergen and diet rows.</summary>
    public static List<string> FormatLineOptions(KitchenTicketLine line, string allergensLabel, string dietLabel)
    {
        List<string> parts = [];
        foreach (string option in line.Options ?? [])
        {
            string o = Clean(option);
            if (o.Length > 0) parts.Add(o);
        }

        foreach (string v in line.Variants ?? [])
        {
            string v0 = Clean(v);
            if (v0.Length > 0) parts.Add(v0);
        }

        foreach (string addon in line.Addons ?? [])
        {
            string a = Clean(addon);
            // An add-on already starting with "+" is kept as is, so it never prints "+ +"; "+x"
            // without a space also stays unchanged.
            if (a.Length > 0) parts.Add(a.StartsWith(AddonPrefix.Trim(), StringComparison.Ordinal) ? a : AddonPrefix + a);
        }

        foreach (string combo in line.ComboSelections ?? [])
        {
            string c = Clean(combo);
            // Combo selections are always prefixed, even when the text already starts with the
            // glyph.
            if (c.Length > 0) parts.Add(ComboPrefix + c);
        }

        foreach (KitchenInput input in line.Inputs ?? [])
        {
            string label = Clean(input?.Label);
            string value = Clean(input?.Value);
            // Both label and value must survive cleaning; a null input yields two empty strings
            // and is skipped.
            if (label.Length > 0 && value.Length > 0) parts.Add(InputPrefix + label + ": " + value);
        }

        if (line.WeightGrams is { } weight && double.IsFinite(weight))
            parts.Add(WeightPrefix + KitchenJs.Num(Math.Floor(weight + 0.5)) + " g");
        List<string> allergenNames = (line.Allergens ?? []).Select(Clean).Where(s => s.Length > 0).ToList();
        if (allergenNames.Count > 0) parts.Add(allergensLabel + ": " + string.Join(", ", allergenNames));
        List<string> dietNames = (line.Diets ?? []).Select(Clean).Where(s => s.Length > 0).ToList();
        if (dietNames.Count > 0) parts.Add(dietLabel + ": " + string.Join(", ", dietNames));
        return parts;
    }

    /// <summary>The diner's own words, flagged ("! " + note) or
    /// <c>null</c> when empty.</summary>
    public static string? FormatLineNote(string? note)
    {
        string t = Clean(note);
        return t.Length > 0 ? NotePrefix + t : null;
    }

    /// <summary>The order-level note: the cleaned title row first, then the
    /// cleaned note itself as literal text, each on its own row. Empty note →
    /// no rows (never a bare title).</summary>
    public static List<string> FormatOrderNote(string? note, string label)
    {
        string t = Clean(note);
        return t.Length > 0 ? [Clean(label) + ":", t] : [];
    }

    /// <summary>The allergen/dietary vocabulary's display name for a client
    /// locale: the client's own locale, English fallback, the code as the
    /// last resort.</summary>
    public static string DishFlagName(string code, string locale)
    {
        if (KitchenDishFlagData.Names.TryGetValue(code, out FrozenDictionary<string, string>? byLocale))
        {
            // Only an exact locale key matches; a regional locale with no entry of its own falls
            // straight to "en".
            if (byLocale.TryGetValue(locale, out string? name) && name.Length > 0) return name;
            if (byLocale.TryGetValue("en", out string? en) && en.Length > 0) return en;
        }

        return code;
    }

    // ---- dish flags on the ticket -----------------------------------------

    /// <summary>Dish tag codes → the allergen and dietary display labels in
    /// the client's locale, by their category in the dish-flag table; empty
    /// tokens and unknown codes are skipped.</summary>
    public static (List<string> Allergens, List<string> Diets) DishFlagsForPrint(
        IEnumerable<string> tags, string locale)
    {
        List<string> allergens = [];
        List<string> diets = [];
        foreach (string t in tags ?? [])
        {
            string code = Clean(t);
            if (code.Length == 0 ||
                !KitchenDishFlagData.Category.TryGetValue(code, out string? kind)) continue;
            // Codes of any other category are dropped, as are codes missing from the table.
            if (kind == "allergen") allergens.Add(DishFlagName(code, locale));
            else if (kind == "diet") diets.Add(DishFlagName(code, locale));
        }

        return (allergens, diets);
    }
}
