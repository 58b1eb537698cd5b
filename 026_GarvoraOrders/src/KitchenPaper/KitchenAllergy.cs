using System.Collections.Frozen;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Garvora.Orders.KitchenPaper;

/// <summary>
/// Guest allergy/special-requirement handling for kitchen paper: the
/// normalized guest declaration (canonical code order, note of at most 120
/// scalars), the per-line confinement (<c>{ shared, rest, confined }</c>),
/// and the localized print block/lines. Codes are an enum: membership in
/// <see cref="Codes"/>, matched after trim → lower case against the guest's
/// canonical list only.
/// </summary>
public static class KitchenAllergy
{
    /// <summary>Canonical CODE ORDER, singular lowercase tokens — the sort
    /// contract and the print-label vocabulary.</summary>
    public static readonly IReadOnlyList<string> Codes =
    [
        "contains_gluten", "nuts", "dairy", "eggs", "shellfish", "soy",
        "peanuts", "fish", "molluscs", "celery", "mustard", "sesame",
        "sulphites", "lupin",
    ];

    /// <summary>Frame length cap: 120 Unicode scalar values, not UTF-16
    /// units nor graphemes.</summary>
    public const int NoteMax = 120;

    /// <summary>The canonical position of each code.</summary>
    private static readonly Dictionary<string, int> Order = Codes
        .Select((c, i) => (c, i)).ToDictionary(x => x.c, x => x.i, StringComparer.Ordinal);

    /// <summary>
    /// In .NET, \s already covers Unicode whitespace. The explicit ranges add the C0 controls and
    /// DEL, so tabs, newlines and control bytes all collapse to one space.
    /// </summary>
    private static readonly Regex Spaces = new("[\\s\\u0000-\\u001f\\u007f]+", RegexOptions.CultureInvariant);

    /// <summary>Known codes, cleaned (trim → lower case), deduped, in
    /// canonical order whatever the input order.</summary>
    private static List<string> CodesOf(IEnumerable<string>? raw)
    {
        HashSet<string> seen = new(StringComparer.Ordinal);
        List<string> clean = [];
        foreach (string r in raw ?? [])
        {
            if (r is null) continue;
            // Invariant lowering keeps matching independent of the current culture.
            string t = KitchenLineFormat.JsTrim(r).ToLowerInvariant();
            // Dedupes after normalizing, so " Nuts" and "nuts" count once.
            if (Order.ContainsKey(t) && seen.Add(t)) clean.Add(t);
        }

        // Example: ["sesame", "nuts"] comes out as ["nuts", "sesame"].
        return [.. clean.OrderBy(c => Order[c])];
    }

    /// <summary>Normalize the guest declaration: known, deduped, canonically
    /// ordered codes; the note whitespace-collapsed
    /// ([\s\u0000-\u001f\u007f]+ → " ", trimmed) and capped at
    /// <see cref="NoteMax"/> scalars. Empty result → null.</summary>
    public static KitchenGuestAllergy? Normalize(KitchenGuestAllergy? raw)
    {
        if (raw is null) return null;
        List<string> codes = CodesOf(raw.Codes);
        string note = "";
        if (raw.Note is not null)
        {
            // Collapsing and trimming come before the count, so leading or repeated whitespace
            // never uses up the cap.
            string collapsed = KitchenLineFormat.JsTrim(Spaces.Replace(raw.Note, " "));
            StringBuilder sb = new();
            int n = 0;
            foreach (Rune r in collapsed.EnumerateRunes())
            {
                // Counts scalars, so a surrogate pair counts as one toward the 120.
                if (n++ >= NoteMax) break;
                sb.Append(r.ToString());
            }

            // Trimmed again because the cut can leave a trailing space.
            note = KitchenLineFormat.JsTrim(sb.ToString());
        }

        // An empty note becomes null, and a declaration with neither codes nor a note becomes null
        // as a whole.
        return codes.Count == 0 && note.Length == 0 ? null : new KitchenGuestAllergy(codes, note.Length > 0 ? note : null);
    }

    /// <summary>The per-line confinement table ({ shared, rest, confined }):
    /// shared are the line's codes the guest declared, rest the others. The
    /// line is confined when the mode is "always" or a guest declaration
    /// exists and rest is not empty. Without <paramref name="live"/> nothing
    /// is shared or confined.</summary>
    public static (List<string> Shared, List<string> RestCodes, bool Confined) LineView(
        KitchenGuestAllergy? guest, IEnumerable<string>? lineCodes, string? mode, bool live = true)
    {
        if (!live) return ([], [], false);
        List<string> tokens = CodesOf(lineCodes);
        // With no guest, nothing is wanted, so every line code lands in rest.
        HashSet<string> wanted = new(guest?.Codes ?? [], StringComparer.Ordinal);
        List<string> shared = tokens.Where(wanted.Contains).ToList();
        List<string> rest = tokens.Where(c => !wanted.Contains(c)).ToList();
        // With no guest and a mode other than "always", nothing is confined. When the line is not
        // confined, rest is returned empty.
        bool confined = (mode == "always" || guest is not null) && rest.Count > 0;
        return (shared, confined ? rest : [], confined);
    }

    // ---- localized codes + print lines -----------------------------------

    /// <summary>The ticket's own localized title, with a neutral English
    /// fallback when the label is missing or empty.</summary>
    internal static string Title(KitchenTicketLabels l)
    {
        string t = KitchenLineFormat.Clean(l.GuestAllergy);
        return t.Length > 0 ? t : "GUEST ALLERGY";
    }

    internal static string ContainsLabel(KitchenTicketLabels l)
    {
        string c = KitchenLineFormat.Clean(l.AllergyContains);
        return c.Length > 0 ? c : "CONTAINS";
    }

    /// <summary>The print block under the order header: the localized title,
    /// the joined code names uppercased as a whole in the paper's locale
    /// (no code line when there are no codes), then the note verbatim.</summary>
    public static List<string> BlockLines(
        KitchenGuestAllergy? guestAllergy, KitchenTicketLabels labels, string locale = "en")
    {
        KitchenGuestAllergy? g = Normalize(guestAllergy);
        if (g is null) return [];
        List<string> lines = [Title(labels)];
        if (g.Codes.Count > 0)
            lines.Add(Upper(string.Join(", ", Names(g.Codes, locale, ContainsLabel(labels))), locale));
        // The note keeps the guest's casing; only code names are uppercased.
        if (g.Note is not null) lines.Add(g.Note);
        return lines;
    }

    /// <summary>The per-line "CONTAINS" row: "! " + label + ": " + the
    /// code-name join in the paper's locale, uppercased as a whole; empty →
    /// "".</summary>
    public static string ContainsText(IReadOnlyList<string> match, KitchenTicketLabels labels, string locale = "en")
    {
        if (match.Count == 0) return "";
        string contains = ContainsLabel(labels);
        return "! " + contains + ": " + Upper(string.Join(", ", Names(match, locale, contains)), locale);
    }

    // ---- display names ---------------------------------------------------

    /// <summary>Lower case in the given culture; an unknown culture falls
    /// back to the invariant one.</summary>
    internal static string Lower(string s, string locale)
    {
        // An unknown culture name throws CultureNotFoundException, which falls back to invariant
        // casing.
        try { return CultureInfo.GetCultureInfo(locale).TextInfo.ToLower(s); }
        catch (CultureNotFoundException) { return s.ToLowerInvariant(); }
    }

    internal static string Upper(string s, string locale)
    {
        try { return CultureInfo.GetCultureInfo(locale).TextInfo.ToUpper(s); }
        catch (CultureNotFoundException) { return s.ToUpperInvariant(); }
    }

    /// <summary>Display names of the codes in the locale, with a leading or
    /// trailing repeat of the "contains" word detached and the remainder
    /// capitalized.</summary>
    internal static List<string> Names(IEnumerable<string> codes, string locale, string contains)
    {
        // The needle and each name are lowered in the same culture, so the ordinal comparison
        // below matches like with like.
        string needle = Lower(KitchenLineFormat.JsTrim(contains), locale);
        List<string> names = [];
        foreach (string code in codes)
        {
            string name = KitchenLineFormat.JsTrim(KitchenLineFormat.DishFlagName(code, locale));
            if (needle.Length == 0) { names.Add(name); continue; }
            string lowName = Lower(name, locale);
            string rest = "";
            // Only a whole leading or trailing word counts. With "Contains", "Contains gluten"
            // becomes "Gluten", and "Containsgluten" is kept as is.
            if (lowName.StartsWith(needle + " ", StringComparison.Ordinal))
                rest = KitchenLineFormat.JsTrim(name[(needle.Length + 1)..]);
            else if (lowName.EndsWith(" " + needle, StringComparison.Ordinal))
                rest = KitchenLineFormat.JsTrim(name[..^(needle.Length + 1)]);
            // If nothing is left after detaching the word, the full name is kept rather than
            // printing an empty name.
            if (rest.Length == 0) { names.Add(name); continue; }
            // Only the first UTF-16 unit is uppercased; the rest keeps its casing.
            names.Add(Upper(rest[..1], locale) + rest[1..]);
        }

        return names;
    }

    /// <summary>Per-line allergy view for print. Without a guest in "always"
    /// mode the line is returned unchanged. Otherwise a line with codes
    /// carries the display names of its confined codes (none when not
    /// confined), and a line without codes keeps its allergens only when a
    /// guest is declared. Returns the line and the codes it shares with the
    /// guest.</summary>
    public static (KitchenTicketLine Line, List<string> Shared) LineForPrint(
        KitchenTicketLine l, KitchenGuestAllergy? guest, string? mode, string locale, bool live,
        KitchenTicketLabels labels)
    {
        // This early return also leaves Allergens untouched, even when it is populated.
        if (guest is null && mode == "always") return (l, []);
        var view = LineView(guest, l.AllergenCodes, mode, live);
        // A line without codes keeps its own Allergens only when a guest is declared. A line with
        // codes is reset to its confined names, or to none.
        IReadOnlyList<string> allergens = l.AllergenCodes is null
            ? guest is null ? [] : l.Allergens
            : view.Confined ? Names(view.RestCodes, locale, ContainsLabel(labels)) : [];
        return (l with { Allergens = allergens }, view.Shared);
    }
}
