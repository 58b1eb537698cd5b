using System.Text.RegularExpressions;
using Garvora.Core.Models;

namespace Garvora.Orders.Bill;

public static partial class ReceiptLang
{
    /// <summary>
    /// Langs the receipt can carry. Primary = work + menu language; the second
    /// is an optional translation.
    /// </summary>
    public sealed record Langs(string Primary, string? Second = null);

    /// <summary>
    /// Receipt-language choice kind: just the menu language, just the secondary
    /// language, both side by side, or another menu language as replacement.
    /// </summary>
    public enum Kind { Main, Second, Both, Other }

    public sealed record Choice(string Id, Kind Kind, Langs Langs);

    /// <summary>
    /// Separator between the two sides of a label.
    /// </summary>
    const string LabelSep = " / ";
    const int MaxOtherLangs = 8;

    /// <summary>Scripts the bridge font cannot render.</summary>
    static readonly HashSet<string> NotOnBridgeTape =
        new(StringComparer.Ordinal)
        {
            "zh", "ja", "ko", "ar", "he", "fa", "ur", "hi", "bn", "th",
        };

    /// <summary>
    /// Accepts a two- or three-letter lowercase base plus one optional subtag of 2 to 8 letters or
    /// digits, e.g. "en" or "pt-BR"; "EN" and "en-US-x" are rejected.
    /// </summary>
    [GeneratedRegex(@"^[a-z]{2,3}(-[A-Za-z0-9]{2,8})?$")]
    private static partial Regex LangRe();

    /// <summary>
    /// Validates a candidate as a receipt-language token, or rejects it -
    /// <c>null</c> is "not a language". The value is not cleaned up or repaired.
    /// </summary>
    public static string? Sanitize(string? v) =>
        v != null && LangRe().IsMatch(v) ? v : null;

    /// <summary>Does this language need the browser pass?</summary>
    public static bool NeedsBrowser(string lang)
    {
        // Only the base subtag decides, so "zh-Hant" and "zh" are treated alike.
        var s = lang.Split('-')[0];
        return NotOnBridgeTape.Contains(s);
    }

    /// <summary>Can the tape carry this language?</summary>
    public static bool OnTape(string lang) => !NeedsBrowser(lang);

    public static Langs Defaults(string main, string? second)
    {
        var s = Sanitize(second);
        // The second language is dropped when it is invalid, equals the main one, or needs the
        // browser pass, so a tape receipt never carries it.
        return new Langs(main, s != null && s != main && OnTape(s) ? s : null);
    }

    /// <summary>"primary (second)"; the primary alone when the second is empty or the same text.</summary>
    public static string DualText(string primary, string? second)
    {
        var s = (second ?? "").Trim();
        // The comparison ignores case and surrounding spaces, so "Soup" with "soup " prints once.
        return s.Length == 0 ||
            string.Equals(s.ToLowerInvariant(), primary.Trim().ToLowerInvariant(),
                StringComparison.Ordinal)
            ? primary
            : primary + " (" + s + ")";
    }

    /// <summary>
    /// Sides pair up by index: when the secondary list lines up 1:1 with the
    /// primary each part is rendered with <see cref="DualText"/>; otherwise it
    /// stays primary-only rather than pairing the wrong sides. Pure.
    /// </summary>
    public static List<string> DualParts(IReadOnlyList<string> primary,
        IReadOnlyList<string> second) =>
        primary.Count == second.Count
            ? primary.Select((p, i) => DualText(p, second[i])).ToList()
            : primary.ToList();

    /// <summary>
    /// The two sides of a label sit side by side (" / "). Placeholder labels
    /// ("Total {amount}") render the primary alone. Pure.
    /// </summary>
    public static string DualLabel(string primary, string? second)
    {
        // A label containing "{" is treated as a placeholder and never doubled, so filling it in
        // stays unambiguous.
        if (string.IsNullOrEmpty(second) || second == primary || primary.Contains('{')) return primary;
        return primary + LabelSep + second;
    }

    /// <summary>
    /// A block stacks its second side on the next line. Pure.
    /// </summary>
    public static string DualBlock(string primary, string? second)
    {
        if (string.IsNullOrEmpty(second) || second == primary) return primary;
        return primary + "\n" + second;
    }

    /// <summary>
    /// Translated value for <c>lang</c> when a non-blank one exists,
    /// otherwise the caller's fallback. Pure.
    /// </summary>
    public static string TranslatedOr(string fallback,
        IReadOnlyDictionary<string, string>? translations, string lang) =>
        translations != null && translations.TryGetValue(lang, out var v) && !string.IsNullOrWhiteSpace(v)
            ? v
            : fallback;

    /// <summary>
    /// The choice offer: always the menu language; with a secondary language
    /// also "just &lt;second&gt;" / "&lt;main&gt; + &lt;second&gt;"; then the other menu
    /// languages in ordinal order, capped at eight. Pure.
    /// </summary>
    public static List<Choice> Choices(string main, string? second,
        IEnumerable<string> menuLangs)
    {
        // Going through Defaults means an unusable second language offers neither "second" nor
        // "both".
        var sec = Defaults(main, second).Second;
        var list = new List<Choice> { new("main", Kind.Main, new(main)) };
        if (sec != null)
        {
            list.Add(new("second", Kind.Second, new(sec)));
            list.Add(new("both", Kind.Both, new(main, sec)));
        }
        // Other languages must pass the same token check and tape test; sorting comes before the
        // cap so the same eight are always chosen.
        var others = menuLangs.Distinct()
            .Where(l => l != main && l != sec && LangRe().IsMatch(l) && OnTape(l))
            .OrderBy(l => l, StringComparer.Ordinal)
            .Take(MaxOtherLangs);
        foreach (var l in others) list.Add(new("lang-" + l, Kind.Other, new(l)));
        return list;
    }

    /// <summary>More than the menu-language default to offer, else silent.</summary>
    public static bool HasChoice(IReadOnlyCollection<Choice> choices) => choices.Count > 1;

    /// <summary>
    /// Every translation language the menu names carry for the items of a bill -
    /// the menu half of <see cref="Choices"/>' offer. Pure.
    /// </summary>
    public static HashSet<string> MenuLangs(IEnumerable<OrderItem> items, MenuNames names)
    {
        var s = new HashSet<string>(StringComparer.Ordinal);
        foreach (var it in items)
            if (names.ItemTranslations.TryGetValue(it.ItemId, out var t)) s.UnionWith(t.Keys);
        return s;
    }

    /// <summary>
    /// The pre-check's text for a language pair: the primary language's text,
    /// with the secondary language's labels set beside it and its blocks
    /// stacked below. Pure.
    /// </summary>
    public static PrecheckText PaperText(Langs langs, Func<string, PrecheckText> pick)
    {
        var p = pick(langs.Primary);
        var second = langs.Second;
        // With no second language the picked primary text is returned unchanged.
        if (second == null) return p;
        var s = pick(second);
        return p with
        {
            PaperTitle = DualBlock(p.PaperTitle, s.PaperTitle),
            OrderLabel = DualLabel(p.OrderLabel, s.OrderLabel),
            TableLabel = DualLabel(p.TableLabel, s.TableLabel),
            PaperDate = DualLabel(p.PaperDate, s.PaperDate),
            Subtotal = DualLabel(p.Subtotal, s.Subtotal),
            Discount = DualLabel(p.Discount, s.Discount),
            ServiceFee = DualLabel(p.ServiceFee, s.ServiceFee),
            DeliveryFee = DualLabel(p.DeliveryFee, s.DeliveryFee),
            PackagingFee = DualLabel(p.PackagingFee, s.PackagingFee),
            Tip = DualLabel(p.Tip, s.Tip),
            Total = DualLabel(p.Total, s.Total),
            PaperNotFiscal = DualBlock(p.PaperNotFiscal, s.PaperNotFiscal),
        };
    }

    /// <summary>
    /// One line in the receipt's languages: the name in the primary language,
    /// paired with the secondary one when set; the option parts are translated
    /// likewise when the line carries the menu's own option text. Unchanged
    /// when nothing would render differently. Pure.
    /// </summary>
    public static BillLine LineIn(BillLine l, OrderItem? item, MenuNames names,
        Langs langs, string baseLang)
    {
        // No item to look up, or the receipt is the base language alone, so nothing would render
        // differently and the line is returned as is.
        if (item == null || (langs.Primary == baseLang && langs.Second == null)) return l;
        string Dal(string id) => names.Options.TryGetValue(id, out var v) ? v : id;
        // The base language keeps the line's own name instead of a translation lookup.
        string Dam(string lang) => lang == baseLang
            ? l.Name : TranslatedOr(l.Name, names.ItemTranslations.TryGetValue(item.ItemId, out var t) ? t : null, lang);
        List<string> Dan(string lang)
        {
            // Returning the base parts is safe here because this local function is only called
            // after baseParts is assigned below.
            if (lang == baseLang) return baseParts;
            string DaO(string id) => TranslatedOr(Dal(id),
                names.OptionTranslations.TryGetValue(id, out var t) ? t : null, lang);
            return BillBuilder.OptionParts(item, DaO, lang);
        }
        var baseParts = BillBuilder.OptionParts(item, Dal, baseLang);
        string? baseJoined = baseParts.Count == 0 ? null : string.Join(", ", baseParts);
        // Options are retranslated only when the line still carries the menu's own option text;
        // any other text is kept as it stands, since it cannot be mapped back to option ids.
        var fellBack = l.Options == baseJoined;
        var second = langs.Second;
        var name = second == null ? Dam(langs.Primary) : DualText(Dam(langs.Primary), Dam(second));
        var options = l.Options == null || !fellBack ? l.Options
            : second == null ? string.Join(", ", Dan(langs.Primary))
            : string.Join(", ", DualParts(Dan(langs.Primary), Dan(second)));
        return l with { Name = name, Options = options };
    }

    /// <summary>
    /// A bill-print request pointed at a chosen language pair: every line
    /// resolved for the pair via <see cref="LineIn"/>. Pure.
    /// </summary>
    public static BillData BillIn(BillData bill, IEnumerable<OrderItem> items,
        MenuNames names, Langs langs, string baseLang)
    {
        // Same shortcut as LineIn: a base-language-only receipt leaves the whole bill untouched.
        if (langs.Primary == baseLang && langs.Second == null) return bill;
        var byLine = new Dictionary<string, OrderItem>(StringComparer.Ordinal);
        // TryAdd keeps the first item for a repeated line id, so duplicate ids do not throw.
        foreach (var it in items) byLine.TryAdd(it.LineId, it);
        return bill with { Lines =
            [.. bill.Lines.Select(l => LineIn(l,
                byLine.GetValueOrDefault(l.LineId), names, langs, baseLang))] };
    }

    /// <summary>Choice-screen label: the language's name, or the "both" template filled with both names. Pure.</summary>
    public static string ChoiceLabel(Choice c, string both, Func<string, string> langName) =>
        c.Kind == Kind.Both
            ? both.Replace("{a}", langName(c.Langs.Primary)).Replace("{b}", langName(c.Langs.Second ?? ""))
            : langName(c.Langs.Primary);

    /// <summary>
    /// Dual form of an item's own name (<see cref="DualText"/>: menu name
    /// primary, translation secondary); the menu name alone when the menu
    /// carries no translation for the item in the secondary language.
    /// </summary>
    public static string ItemNameIn(string name, string? itemId, MenuNames names, string? second) =>
        second != null && itemId != null
            ? DualText(
                name,
                names.ItemTranslations.TryGetValue(itemId, out var t) && t.TryGetValue(second, out var v)
                    ? v : null)
            : name;
}
