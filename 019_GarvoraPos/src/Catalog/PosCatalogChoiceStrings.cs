/*
 * Supplies localized captions that say where a catalog choice's current value comes from: the
 * website, the workstation, or this device only. For reduces a locale string to a base language
 * code and picks a caption set from a fixed table. When no entry matches, it falls back to the
 * English defaults on the record's parameters. Source picks the caption for the choice's Origin
 * and fills {value} using the caller's name function; for Device that value is the site's, not the
 * choice's own. Any origin other than Workspace or Device uses the FromSite caption.
 */
namespace Garvora.Pos.Catalog;

/// <summary>Подписи позиций выбора каталога («сайт / рабочее место / этот ПК»).</summary>
public sealed record PosCatalogChoiceStrings(
    string Site = "As on the website",
    string FromSite = "Now: {value} — as on the website",
    string FromWorkspace = "Now: {value} — from the workstation",
    string Own = "Only on this device; on the website: {value}")
{
    /// <summary>
    /// Keyed by lowercase base language code with ordinal comparison, so lookups match only because
    /// For lowercases first; each entry passes its four captions positionally in the order Site,
    /// FromSite, FromWorkspace, Own, and every caller asking for that locale gets the same
    /// instance.
    /// </summary>
    private static readonly Dictionary<string, PosCatalogChoiceStrings> Locales = new(StringComparer.Ordinal)
    {
        ["ru"] = new("Как на сайте", "Сейчас: {value} — как на сайте", "Сейчас: {value} — рабочее место", "Только на этом устройстве; на сайте: {value}"),
        ["ka"] = new("როგორც საიტზე", "ახლა: {value} — როგორც საიტზე", "ახლა: {value} — სამუშაო ადგილიდან", "მხოლოდ ამ მოწყობილობაზე; საიტზე: {value}"),
        ["tr"] = new("Sitedeki gibi", "Şu an: {value} — sitedeki gibi", "Şu an: {value} — çalışma yerinden", "Yalnızca bu cihazda; sitede: {value}"),
        ["es"] = new("Como en el sitio", "Ahora: {value} — como en el sitio", "Ahora: {value} — del puesto de trabajo", "Solo en este dispositivo; en el sitio: {value}"),
        ["pt"] = new("Como no site", "Agora: {value} — como no site", "Agora: {value} — do posto de trabalho", "Só neste dispositivo; no site: {value}"),
        ["de"] = new("Wie auf der Website", "Aktuell: {value} — wie auf der Website", "Aktuell: {value} — vom Arbeitsplatz", "Nur auf diesem Gerät; auf der Website: {value}"),
        ["fr"] = new("Comme sur le site", "Actuel : {value} — comme sur le site", "Actuel : {value} — du poste de travail", "Uniquement sur cet appareil ; sur le site : {value}"),
        ["it"] = new("Come sul sito", "Ora: {value} — come sul sito", "Ora: {value} — dalla postazione", "Solo su questo dispositivo; sul sito: {value}"),
        ["pl"] = new("Jak na stronie", "Teraz: {value} — jak na stronie", "Teraz: {value} — ze stanowiska", "Tylko na tym urządzeniu; na stronie: {value}"),
        ["uk"] = new("Як на сайті", "Зараз: {value} — як на сайті", "Зараз: {value} — робоче місце", "Лише на цьому пристрої; на сайті: {value}"),
        ["hy"] = new("Ինչպես կայքում", "Հիմա՝ {value} — ինչպես կայքում", "Հիմա՝ {value} — աշխատատեղից", "Միայն այս սարքում. կայքում՝ {value}"),
        ["az"] = new("Saytdakı kimi", "İndi: {value} — saytdakı kimi", "İndi: {value} — iş yerindən", "Yalnız bu cihazda; saytda: {value}"),
        ["kk"] = new("Сайттағыдай", "Қазір: {value} — сайттағыдай", "Қазір: {value} — жұмыс орнынан", "Тек осы құрылғыда; сайтта: {value}"),
        ["zh"] = new("与网站一致", "当前：{value}（与网站一致）", "当前：{value}（来自工作站）", "仅限本设备；网站上：{value}"),
        ["ar"] = new("كما في الموقع", "الحالي: {value} — كما في الموقع", "الحالي: {value} — من محطة العمل", "على هذا الجهاز فقط؛ في الموقع: {value}"),
    };

    /// <summary>Строка источника значения.</summary>
    public string Source<T>(PosChoice<T> choice, Func<T, string> name) => choice.Origin switch
    {
        PosValueOrigin.Workspace => FromWorkspace.Replace("{value}", name(choice.Value), StringComparison.Ordinal),
        PosValueOrigin.Device => Own.Replace("{value}", name(choice.Site), StringComparison.Ordinal),
        _ => FromSite.Replace("{value}", name(choice.Value), StringComparison.Ordinal),
    };

    /// <summary>Подписи для локали; «ge» сводится к «ka», неизвестная локаль — английские подписи.</summary>
    public static PosCatalogChoiceStrings For(string? locale)
    {
        // Keeps the part before the first '-' or '_', so "pt-BR" gives "pt" and "KA_GE" gives
        // "ka"; null becomes an empty code that matches no entry.
        var code = (locale ?? "").ToLowerInvariant().Split('-', '_')[0];
        // "ge" is redirected to the Georgian entry; a miss builds a new record whose defaults are
        // the English captions.
        return Locales.TryGetValue(code == "ge" ? "ka" : code, out var s)
            ? s
            : new PosCatalogChoiceStrings();
    }
}
