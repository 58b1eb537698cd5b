/*
 * Maps a cashier locale tag to the label template for a Quick Menu tab and fills the tab number
 * into it. ForLocale reduces the tag to a bare language code and looks it up in a static table
 * built once per process. On a miss it returns the shared English instance. The caller then passes
 * QmTabAria through Fill with the name "n". The returned records are shared by all callers, and
 * with init-only properties they can only be varied through copies.
 */
using System;
using System.Collections.Generic;

namespace Garvora.Pos.Service.QuickMenu;

/// <summary>
/// The accessible label of a Quick Menu <i>tab</i>, localized per the cashier's locale;
/// <c>{n}</c> is the tab number, filled by <see cref="Fill"/>.
/// </summary>
public sealed record PosQuickTabTexts
{
    /// <summary>
    /// This is the English default, and each table entry overrides only this property. The
    /// placeholder must be spelled {n} in every translation, or Fill leaves the braces visible.
    /// </summary>
    public string QmTabAria { get; init; } = "Quick menu {n}";

    /// <summary>
    /// This field must stay above ByLocale because static fields initialize in textual order. If it
    /// moved below, the "en" key would hold null while the fallback path still returned the real
    /// instance.
    /// </summary>
    private static readonly PosQuickTabTexts En = new();

    /// <summary>
    /// Keys are bare lowercase language codes compared ordinally, which is why ForLocale lowercases
    /// the tag and strips its region before the lookup. The table is only read after construction.
    /// </summary>
    private static readonly Dictionary<string, PosQuickTabTexts> ByLocale = new(StringComparer.Ordinal)
    {
        ["en"] = En,
        ["ab"] = new PosQuickTabTexts { QmTabAria = "Иқәцаны иҟоу мени {n}" },
        ["ar"] = new PosQuickTabTexts { QmTabAria = "قائمة سريعة {n}" },
        ["az"] = new PosQuickTabTexts { QmTabAria = "Tez menyu {n}" },
        ["bg"] = new PosQuickTabTexts { QmTabAria = "Бързо меню {n}" },
        ["bn"] = new PosQuickTabTexts { QmTabAria = "দ্রুত মেনু {n}" },
        ["cs"] = new PosQuickTabTexts { QmTabAria = "Rychlé menu {n}" },
        ["da"] = new PosQuickTabTexts { QmTabAria = "Hurtigmenu {n}" },
        ["de"] = new PosQuickTabTexts { QmTabAria = "Schnellmenü {n}" },
        ["el"] = new PosQuickTabTexts { QmTabAria = "Γρήγορο μενού {n}" },
        ["es"] = new PosQuickTabTexts { QmTabAria = "Menú rápido {n}" },
        ["fa"] = new PosQuickTabTexts { QmTabAria = "منوی سریع {n}" },
        ["fi"] = new PosQuickTabTexts { QmTabAria = "Pikavalikko {n}" },
        ["fr"] = new PosQuickTabTexts { QmTabAria = "Menu rapide {n}" },
        ["he"] = new PosQuickTabTexts { QmTabAria = "תפריט מהיר {n}" },
        ["hi"] = new PosQuickTabTexts { QmTabAria = "त्वरित मेनू {n}" },
        ["hr"] = new PosQuickTabTexts { QmTabAria = "Brzi izbornik {n}" },
        ["hu"] = new PosQuickTabTexts { QmTabAria = "Gyorsmenü {n}" },
        ["hy"] = new PosQuickTabTexts { QmTabAria = "Արագ մենյու {n}" },
        ["id"] = new PosQuickTabTexts { QmTabAria = "Menu cepat {n}" },
        ["it"] = new PosQuickTabTexts { QmTabAria = "Menu rapido {n}" },
        ["ja"] = new PosQuickTabTexts { QmTabAria = "クイックメニュー {n}" },
        ["ka"] = new PosQuickTabTexts { QmTabAria = "სწრაფი მენიუ {n}" },
        ["kk"] = new PosQuickTabTexts { QmTabAria = "Жылдам мәзір {n}" },
        ["ko"] = new PosQuickTabTexts { QmTabAria = "빠른 메뉴 {n}" },
        ["lt"] = new PosQuickTabTexts { QmTabAria = "Greitasis meniu {n}" },
        ["mk"] = new PosQuickTabTexts { QmTabAria = "Брзо мени {n}" },
        ["ms"] = new PosQuickTabTexts { QmTabAria = "Menu pantas {n}" },
        ["mt"] = new PosQuickTabTexts { QmTabAria = "Menu rapidu {n}" },
        ["nl"] = new PosQuickTabTexts { QmTabAria = "Snelmenu {n}" },
        ["no"] = new PosQuickTabTexts { QmTabAria = "Hurtigmeny {n}" },
        ["pl"] = new PosQuickTabTexts { QmTabAria = "Szybkie menu {n}" },
        ["pt"] = new PosQuickTabTexts { QmTabAria = "Menu rápido {n}" },
        ["ro"] = new PosQuickTabTexts { QmTabAria = "Meniu rapid {n}" },
        ["ru"] = new PosQuickTabTexts { QmTabAria = "Быстрое меню {n}" },
        ["sq"] = new PosQuickTabTexts { QmTabAria = "Meny e shpejtë {n}" },
        ["sr"] = new PosQuickTabTexts { QmTabAria = "Brzi meni {n}" },
        ["sv"] = new PosQuickTabTexts { QmTabAria = "Snabbmeny {n}" },
        ["th"] = new PosQuickTabTexts { QmTabAria = "เมนูด่วน {n}" },
        ["tr"] = new PosQuickTabTexts { QmTabAria = "Hızlı menü {n}" },
        ["uk"] = new PosQuickTabTexts { QmTabAria = "Швидке меню {n}" },
        ["ur"] = new PosQuickTabTexts { QmTabAria = "فوری مینو {n}" },
        ["uz"] = new PosQuickTabTexts { QmTabAria = "Tezkor menyu {n}" },
        ["vi"] = new PosQuickTabTexts { QmTabAria = "Menu nhanh {n}" },
        ["zh"] = new PosQuickTabTexts { QmTabAria = "快速菜单 {n}" },
    };

    /// <summary>
    /// Cashier locale → texts: lowercase the tag, strip a BCP47 region, fold the ISO 639-1
    /// exceptions (<c>nb</c>→<c>no</c> Bokmål, <c>iw</c>→<c>he</c>, <c>in</c>→<c>id</c>) so a
    /// Windows reporting those primary tags still resolves; any language without a first-class
    /// translation falls back to English.
    /// </summary>
    public static PosQuickTabTexts ForLocale(string locale)
    {
        // Traces: null becomes "", splits to [""] and matches no key, so English is used; " PT-br
        // " becomes "pt-br", then "pt"; "zh_Hant_TW" becomes "zh"; "nb-NO" becomes "nb", then
        // "no". Split always yields at least one element, so index 0 never throws.
        var language = (locale ?? "").Trim().ToLowerInvariant().Split('-', '_')[0] switch
        {
            "nb" => "no",
            "iw" => "he",
            "in" => "id",
            var other => other,
        };
        // A miss returns the same En instance rather than a new record, so reference comparisons
        // against the English texts hold.
        return ByLocale.TryGetValue(language, out var texts) ? texts : En;
    }

    /// <summary>
    /// Replaces every ordinal occurrence of the braced name; for example, Fill("Quick menu {n}",
    /// "n", "3") gives "Quick menu 3". A template without the placeholder comes back unchanged, and
    /// a null s throws because Replace is called on it.
    /// </summary>
    public static string Fill(string s, string name, string value) =>
        s.Replace("{" + name + "}", value, StringComparison.Ordinal);
}
