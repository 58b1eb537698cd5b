/*
 * Decides which languages a receipt is printed in and rewrites bill text into them. ForBill,
 * Defaults and GuestPrimary produce a Langs pair of a primary and an optional second language, and
 * Choices turns a main and second language plus the menu's languages into selectable options.
 * PaperText then merges fixed labels from two languages, and BillIn passes each bill line through
 * LineIn to swap in translated item and option names from MenuNames. The shared state is static
 * lookup tables that the code only reads. A second or extra language is accepted only when OnTape
 * is true for it.
 */
using System.Text.RegularExpressions;
using Garvora.Core.Models;

namespace Garvora.Orders.Bill;

public static partial class ReceiptLang
{
    /// <summary>
    /// Base subtags that NeedsBrowser rejects. Lookup uses the default case-sensitive comparer, so
    /// "zh-Hant" matches but "ZH" does not.
    /// </summary>
    private static readonly HashSet<string> NotOnBridgeTape = ["zh", "ja", "ko", "ar", "he", "fa", "ur", "hi", "bn", "th"];

    /// <summary>
    /// Keys compare case-insensitively, so "ge" finds "ka". Several countries map to one language,
    /// such as "SA", "AE" and "EG" to "ar".
    /// </summary>
    private static readonly Dictionary<string, string> CountryLangs = new(StringComparer.OrdinalIgnoreCase)
    {
        ["GE"] = "ka", ["RU"] = "ru", ["TR"] = "tr", ["AM"] = "hy", ["AZ"] = "az", ["KZ"] = "kk",
        ["UZ"] = "uz", ["UA"] = "uk", ["PL"] = "pl", ["DE"] = "de", ["FR"] = "fr", ["ES"] = "es",
        ["IT"] = "it", ["PT"] = "pt", ["GB"] = "en", ["AL"] = "sq", ["RS"] = "sr", ["ME"] = "sr",
        ["MK"] = "mk", ["BG"] = "bg", ["RO"] = "ro", ["GR"] = "el", ["CY"] = "el", ["HR"] = "hr",
        ["CN"] = "zh", ["JP"] = "ja", ["KR"] = "ko", ["IN"] = "hi", ["ID"] = "id", ["VN"] = "vi",
        ["PK"] = "ur", ["BD"] = "bn", ["IR"] = "fa", ["IL"] = "he", ["SA"] = "ar", ["AE"] = "ar",
        ["EG"] = "ar", ["US"] = "en", ["CA"] = "en", ["MX"] = "es", ["BR"] = "pt", ["AR"] = "es",
        ["AU"] = "en", ["NZ"] = "en",
    };

    /// <summary>
    /// Two or three lowercase letters plus at most one hyphenated subtag of 2 to 8 alphanumerics.
    /// "pt-BR" passes, while "PT" and "zh-Hant-TW" fail.
    /// </summary>
    [GeneratedRegex(@"^[a-z]{2,3}(-[A-Za-z0-9]{2,8})?$")]
    private static partial Regex LangRe();

    /// <summary>
    /// Returns the input unchanged or null and does not trim, so a value with surrounding spaces is
    /// rejected unless the caller trims first.
    /// </summary>
    public static string? Sanitize(string? v) => v is not null && LangRe().IsMatch(v) ? v : null;

    /// <summary>
    /// Only the part before the first hyphen is checked. An empty string yields "", which is not in
    /// the set, so it counts as on tape.
    /// </summary>
    public static bool NeedsBrowser(string lang) => NotOnBridgeTape.Contains(lang.Split('-')[0]);
    public static bool OnTape(string lang) => !NeedsBrowser(lang);

    public enum Kind { Main, Second, Both, Other }

    public sealed record Langs(string Primary, string? Second = null);

    public sealed record Choice(string Id, Kind Kind, Langs Langs);

    public static Langs Defaults(string main, string? second)
    {
        // The second language is dropped when malformed, equal to main by exact string, or not
        // printable. "en-GB" beside "en" is kept.
        var s = Sanitize(second);
        return new(main, s != null && s != main && OnTape(s) ? s : null);
    }

    public static Langs ForBill(string? locationLang, string? guestLang, string? secondSetting, string fallback)
    {
        // A missing or malformed location language falls back to the given default, which is not
        // itself validated.
        var location = Sanitize(locationLang?.Trim()) ?? fallback;
        var guest = Sanitize(guestLang?.Trim());
        // A guest language beats the setting when it is valid, printable and has a different base
        // language. With location "ka", guest "ka-GE" and setting "en", the guest is skipped and
        // the result is ("ka", "en").
        if (guest is not null && !SameLang(guest, location) && OnTape(guest)) return new(location, guest);
        var s = Sanitize(secondSetting);
        return new(location, s != null && !SameLang(s, location) && OnTape(s) ? s : null);
    }

    /// The country's dominant language, if known.
    public static string? CountryLang(string? country)
    {
        // Whitespace-only input trims to "", which is not a key, so it returns null.
        if (country is not null && country.Length > 0 && CountryLangs.TryGetValue(country.Trim(), out var lang))
            return lang;
        return null;
    }

    /// The country→language reference table, for a printer-less (browser) tape.
    public static IReadOnlyDictionary<string, string> CountryLangMap => CountryLangs;

    /// The receipt language for a registered guest: their country's language when the bridge
    /// prints it *and* the restaurant enables it, else the restaurant's own language.
    public static string? GuestPrimary(string? country, IReadOnlyCollection<string>? enabled, string? defaultLanguage)
    {
        var cl = CountryLang(country);
        // A null or empty enabled list allows any country language. Otherwise some entry must
        // share its base subtag.
        if (cl != null && OnTape(cl)
            && (enabled == null || enabled.Count == 0 || enabled.Any(e => SameLang(e, cl))))
            return cl;
        // Falls back to the restaurant language, which is not checked for printability and may be
        // null.
        return Sanitize(defaultLanguage?.Trim());
    }

    /// As above from a loaded <see cref="LocationInfo"/> (null location ⇒ no guest language).
    public static string? GuestPrimary(LocationInfo? loc) =>
        loc is null ? null : GuestPrimary(loc.Country, loc.EnabledLanguages, loc.Language);

    /// <summary>
    /// Compares base subtags only, case-insensitively: "en-US" and "EN" match.
    /// </summary>
    public static bool SameLang(string a, string b) => string.Equals(a.Split('-')[0], b.Split('-')[0], StringComparison.OrdinalIgnoreCase);

    /// One option beside another: `клубничный` + `strawberry` → `клубничный (strawberry)`.
    public static string DualText(string primary, string? second)
    {
        var s = (second ?? "").Trim();
        // A blank second, or one equal to primary ignoring case and outer spaces, yields primary
        // alone, untrimmed.
        if (s.Length == 0 || string.Equals(s.ToLowerInvariant(), primary.Trim().ToLowerInvariant(), StringComparison.Ordinal)) return primary;
        return $"{primary} ({s})";
    }

    /// <summary>
    /// Pairs by index only when both lists are the same length. On any mismatch, every entry is
    /// primary-only.
    /// </summary>
    public static List<string> DualParts(IReadOnlyList<string> primary, IReadOnlyList<string> second) =>
        primary.Count == second.Count ? primary.Select((p, i) => DualText(p, second[i])).ToList() : primary.ToList();

    private const string LabelSep = " / ";

    /// <summary>
    /// Unlike DualText, this equality test is exact and case-sensitive. A primary containing '{' is
    /// never joined.
    /// </summary>
    public static string DualLabel(string primary, string? second) =>
        !string.IsNullOrEmpty(second) && second != primary && !primary.Contains('{') ? primary + LabelSep + second : primary;

    /// <summary>
    /// Stacks the two texts on separate lines rather than joining them with the separator.
    /// </summary>
    public static string DualBlock(string primary, string? second) =>
        !string.IsNullOrEmpty(second) && second != primary ? primary + "\n" + second : primary;

    /// <summary>
    /// A translation that is missing or only whitespace falls back.
    /// </summary>
    public static string TranslatedOr(string fallback, IReadOnlyDictionary<string, string>? translations, string lang) =>
        translations != null && translations.TryGetValue(lang, out var t) && !string.IsNullOrWhiteSpace(t) ? t : fallback;

    public static List<Choice> Choices(string main, string? second, IEnumerable<string> menuLangs)
    {
        // Reuses Defaults, so "second" and "both" appear only when that second language survives
        // its filters.
        var sec = Defaults(main, second).Second;
        var choices = new List<Choice> { new("main", Kind.Main, new(main)) };
        if (sec != null)
        {
            choices.Add(new Choice("second", Kind.Second, new(sec)));
            choices.Add(new Choice("both", Kind.Both, new(main, sec)));
        }
        // Menu languages are deduplicated, validated and filtered for printability, then sorted
        // ordinally and capped at MaxOtherLangs. They are excluded by exact string, so "en-GB"
        // still appears beside main "en".
        foreach (var l in menuLangs.Distinct(StringComparer.Ordinal).Where(l => l != main && l != sec && LangRe().IsMatch(l) && OnTape(l)).OrderBy(l => l, StringComparer.Ordinal).Take(MaxOtherLangs))
            choices.Add(new Choice("lang-" + l, Kind.Other, new(l)));
        return choices;
    }

    /// <summary>
    /// A single entry means only the main option exists.
    /// </summary>
    public static bool HasChoice(IReadOnlyCollection<Choice> choices) => choices.Count > 1;

    private const int MaxOtherLangs = 8;

    public static HashSet<string> MenuLangs(IEnumerable<OrderItem> items, MenuNames names)
    {
        // Keys are gathered unvalidated; Choices filters them later.
        var set = new HashSet<string>(StringComparer.Ordinal);
        foreach (var it in items)
            if (names.ItemTranslations.TryGetValue(it.ItemId, out var tr))
                set.UnionWith(tr.Keys);
        return set;
    }

    public static PrecheckText PaperText(Langs langs, Func<string, PrecheckText> pick)
    {
        // The pick delegate runs once per language. Every field not reassigned below keeps the
        // primary text.
        var a = pick(langs.Primary);
        var b = langs.Second;
        if (b == null) return a;
        var e = pick(b);
        return a with
        {
            PaperTitle = DualBlock(a.PaperTitle, e.PaperTitle), OrderLabel = DualLabel(a.OrderLabel, e.OrderLabel),
            TableLabel = DualLabel(a.TableLabel, e.TableLabel), PaperDate = DualLabel(a.PaperDate, e.PaperDate),
            Subtotal = DualLabel(a.Subtotal, e.Subtotal), Discount = DualLabel(a.Discount, e.Discount),
            ServiceFee = DualLabel(a.ServiceFee, e.ServiceFee), DeliveryFee = DualLabel(a.DeliveryFee, e.DeliveryFee),
            PackagingFee = DualLabel(a.PackagingFee, e.PackagingFee), Tip = DualLabel(a.Tip, e.Tip),
            Total = DualLabel(a.Total, e.Total), PaperNotFiscal = DualBlock(a.PaperNotFiscal, e.PaperNotFiscal),
        };
    }

    public static BillLine LineIn(BillLine l, OrderItem? item, MenuNames names, Langs langs, string baseLang, string? menuLang = null)
    {
        // Returns the line untouched when there is no item or when output is the base language
        // alone.
        if (item == null || (langs.Primary == baseLang && langs.Second == null)) return l;
        string F(string id) => names.Options.TryGetValue(id, out var f) ? f : id;
        // Rebuilds the base-language option text so it can be compared with the line's stored
        // options.
        var baseParts = BillBuilder.OptionParts(item, F, baseLang);
        var baseJoin = baseParts.Count == 0 ? (string?)null : string.Join(", ", baseParts);
        // Only options matching that rebuild are translated. Other option text is kept as-is for
        // the primary and dropped for the second.
        var optionsBase = l.Options == baseJoin;

        // Base names are tried only for a non-base language sharing its base subtag with menuLang,
        // before any translation lookup.
        bool FromMenu(string lang) => menuLang != null && lang != baseLang && SameLang(lang, menuLang);
        string? BaseName(IReadOnlyDictionary<string, string> bases, string id, string lang) =>
            FromMenu(lang) && bases.TryGetValue(id, out var v) && !string.IsNullOrWhiteSpace(v) ? v : null;
        var baseFirst = names.ItemBaseNames;
        var optBaseFirst = names.OptionBaseNames;

        string InLang(string lang)
        {
            if (lang == baseLang) return l.Name;
            var nm = BaseName(baseFirst, item.ItemId, lang) ?? l.Name;
            return TranslatedOr(nm, names.ItemTranslations.TryGetValue(item.ItemId, out var tr) ? tr : null, lang);
        }

        string OptionText(string id, string lang)
        {
            var nm = BaseName(optBaseFirst, id, lang) ?? F(id);
            return TranslatedOr(nm, names.OptionTranslations.TryGetValue(id, out var t) ? t : null, lang);
        }

        List<string> OptionsIn(string lang) => lang == baseLang
            ? baseParts
            : BillBuilder.OptionParts(item, id => OptionText(id, lang), lang);

        var primary = langs.Primary;
        var second = langs.Second;
        var pName = InLang(primary);
        // Null stays null, a base-form string is re-rendered in the primary language, and any
        // other string passes through.
        var pOpts = l.Options == null ? null : optionsBase ? string.Join(", ", OptionsIn(primary)) : l.Options;
        if (second == null) return l with { Name = pName, Options = pOpts };

        var sName = InLang(second);
        // Custom options that were not built from menu options give the second line no bracketed
        // options.
        var sOpts = l.Options == null ? null : optionsBase ? string.Join(", ", OptionsIn(second)) : null;
        var pLine = string.IsNullOrEmpty(sOpts) ? sName : $"{sName} ({sOpts})";
        var sLine = string.IsNullOrEmpty(pOpts) ? pName : $"{pName} ({pOpts})";
        // Second is set only when the combined texts and the bare names both differ ignoring case.
        // For example, "Чай" beside "Tea (lemon)" sets Second, while identical names leave it
        // null.
        var distinct = !string.Equals(pLine.Trim(), sLine.Trim(), StringComparison.OrdinalIgnoreCase)
            && !string.Equals(sName.Trim(), pName.Trim(), StringComparison.OrdinalIgnoreCase);
        return l with { Name = pName, Options = pOpts, Second = distinct ? pLine : null };
    }

    public static BillData BillIn(BillData bill, IEnumerable<OrderItem> items, MenuNames names, Langs langs, string baseLang, string? menuLang = null)
    {
        if (langs.Primary == baseLang && langs.Second == null) return bill;
        var byLine = new Dictionary<string, OrderItem>(StringComparer.Ordinal);
        // TryAdd keeps the first item for a duplicate LineId. A line with no matching item reaches
        // LineIn with null and is returned unchanged.
        foreach (var it in items) byLine.TryAdd(it.LineId, it);
        return bill with
        {
            Lines = new List<BillLine>([.. bill.Lines.Select(l => LineIn(l, byLine.GetValueOrDefault(l.LineId), names, langs, baseLang, menuLang))]),
        };
    }

    /// <summary>
    /// For Both, "{a}" and "{b}" in the template become the two language names. Every other kind
    /// shows its primary language's name.
    /// </summary>
    public static string ChoiceLabel(Choice c, string both, Func<string, string> langName) =>
        c.Kind == Kind.Both ? both.Replace("{a}", langName(c.Langs.Primary)).Replace("{b}", langName(c.Langs.Second ?? "")) : langName(c.Langs.Primary);

    public static string ItemNameIn(string name, string? itemId, MenuNames names, string? second)
    {
        // With no second language or no item id, the name is returned alone, and a missing
        // translation has the same result through DualText.
        if (second == null || itemId == null) return name;
        return DualText(name, names.ItemTranslations.TryGetValue(itemId, out var tr) && tr.TryGetValue(second, out var v) ? v : null);
    }
}
