/*
 * Supplies the localized labels for the register theme picker. For reduces a locale tag to its
 * base language and returns a prebuilt record from a static table. An unknown language gets a
 * default record built from the English parameter defaults. On the returned record, Name resolves
 * a theme id to a display name, and Now fills a theme name into the SiteNow template. All lookup
 * tables are static and filled once at type initialization, so calls can happen in any order.
 */
using System;
using System.Collections.Generic;

namespace Garvora.Pos.Catalog;

/// <summary>
/// Подписи выбора темы кассы на языке интерфейса. Имена тем ищутся по id темы;
/// для неизвестного id берётся переданный запасной текст.</summary>
public sealed record PosThemeStrings(
    string Title = "Register theme",
    string Site = "As on the website",
    string Own = "Own",
    string SiteNow = "Now: {name}",
    string OwnHint = "Only on this device; the website theme does not change",
    IReadOnlyDictionary<string, string>? Names = null)
{
    /// <summary>
    /// A record created without Names, such as the English default from For, falls back to the
    /// shared English table. Matching is ordinal, so the id "Light" misses the key "light" and
    /// returns the fallback.
    /// </summary>
    public string Name(string id, string fallback)
        => (Names ?? EnNames).TryGetValue(id, out var n) ? n : fallback;

    /// <summary>
    /// Every "{name}" occurrence is replaced; a localized template without the placeholder is
    /// returned unchanged. Example: "Сейчас: {name}" with "Тёмная" gives "Сейчас: Тёмная".
    /// </summary>
    public string Now(string name) => SiteNow.Replace("{name}", name, StringComparison.Ordinal);

    /// <summary>
    /// This single shared instance backs every record whose Names is null.
    /// </summary>
    static readonly IReadOnlyDictionary<string, string> EnNames = N("Light", "Dark", "Warm", "High contrast", "Terminal");
    /// <summary>
    /// The arguments map to the five fixed ids by position, so changing their order swaps the
    /// labels between themes.
    /// </summary>
    static Dictionary<string, string> N(string light, string dark, string warm, string contrast, string navy) => new(StringComparer.Ordinal)
    {
        ["light"] = light, ["dark"] = dark, ["warm"] = warm, ["contrast"] = contrast, ["navy"] = navy,
    };

    /// <summary>
    /// The keys must be lowercase base languages, because For lowercases the tag and keeps only the
    /// part before the first separator. There is no English entry; English comes from the record
    /// defaults.
    /// </summary>
    static readonly Dictionary<string, PosThemeStrings> Locales = new(StringComparer.Ordinal)
    {
        ["ru"] = new("Тема кассы", "Как на сайте", "Своя", "Сейчас: {name}", "Только на этом устройстве; тема на сайте не меняется",
            N("Светлая", "Тёмная", "Тёплая", "Контраст", "Терминал")),
        ["ka"] = new("სალაროს თემა", "როგორც საიტზე", "საკუთარი", "ახლა: {name}", "მხოლოდ ამ მოწყობილობაზე; საიტის თემა არ იცვლება",
            N("ღია", "მუქი", "თბილი", "მაღალი კონტრასტი", "ტერმინალი")),
        ["tr"] = new("Kasa teması", "Sitedeki gibi", "Kendi", "Şu an: {name}", "Yalnızca bu cihazda; sitedeki tema değişmez",
            N("Açık", "Koyu", "Sıcak", "Yüksek kontrast", "Terminal")),
        ["es"] = new("Tema de la caja", "Como en el sitio", "Propio", "Ahora: {name}", "Solo en este dispositivo; el tema del sitio no cambia",
            N("Claro", "Oscuro", "Cálido", "Alto contraste", "Terminal")),
        ["pt"] = new("Tema do caixa", "Como no site", "Próprio", "Agora: {name}", "Só neste dispositivo; o tema do site não muda",
            N("Claro", "Escuro", "Quente", "Alto contraste", "Terminal")),
        ["de"] = new("Kassen-Design", "Wie auf der Website", "Eigenes", "Aktuell: {name}", "Nur auf diesem Gerät; das Design der Website bleibt",
            N("Hell", "Dunkel", "Warm", "Hoher Kontrast", "Terminal")),
        ["fr"] = new("Thème de la caisse", "Comme sur le site", "Personnalisé", "Actuel : {name}", "Uniquement sur cet appareil ; le thème du site ne change pas",
            N("Clair", "Sombre", "Chaud", "Contraste élevé", "Terminal")),
        ["it"] = new("Tema della cassa", "Come sul sito", "Personale", "Ora: {name}", "Solo su questo dispositivo; il tema del sito non cambia",
            N("Chiaro", "Scuro", "Caldo", "Alto contrasto", "Terminale")),
        ["pl"] = new("Motyw kasy", "Jak na stronie", "Własny", "Teraz: {name}", "Tylko na tym urządzeniu; motyw na stronie się nie zmienia",
            N("Jasny", "Ciemny", "Ciepły", "Wysoki kontrast", "Terminal")),
        ["uk"] = new("Тема каси", "Як на сайті", "Власна", "Зараз: {name}", "Лише на цьому пристрої; тема на сайті не змінюється",
            N("Світла", "Темна", "Тепла", "Контраст", "Термінал")),
        ["hy"] = new("Դրամարկղի թեմա", "Ինչպես կայքում", "Սեփական", "Հիմա՝ {name}", "Միայն այս սարքում. կայքի թեման չի փոխվում",
            N("Բաց", "Մուգ", "Տաք", "Բարձր կոնտրաստ", "Տերմինալ")),
        ["az"] = new("Kassa mövzusu", "Saytdakı kimi", "Öz", "İndi: {name}", "Yalnız bu cihazda; saytdakı mövzu dəyişmir",
            N("Açıq", "Tünd", "İsti", "Yüksək kontrast", "Terminal")),
        ["kk"] = new("Касса тақырыбы", "Сайттағыдай", "Өзіндік", "Қазір: {name}", "Тек осы құрылғыда; сайттағы тақырып өзгермейді",
            N("Ашық", "Қараңғы", "Жылы", "Жоғары контраст", "Терминал")),
        ["zh"] = new("收银台主题", "与网站一致", "自定义", "当前：{name}", "仅限本设备；网站主题不变",
            N("浅色", "深色", "暖色", "高对比度", "终端")),
        ["ar"] = new("سمة نقطة البيع", "كما في الموقع", "مخصص", "الحالي: {name}", "على هذا الجهاز فقط؛ لا تتغير سمة الموقع",
            N("فاتح", "داكن", "دافئ", "تباين عالٍ", "طرفية")),
    };

    /// <summary>Локаль (<c>en</c>, <c>en-US</c>, <c>ru_RU</c>) → словарь; неизвестная — английский.</summary>
    public static PosThemeStrings For(string locale)
    {
        // A null locale becomes "", which matches no key and ends in English. Example: "ru_RU" →
        // "ru_ru" → "ru"; "en-US" → "en", which is not in the table.
        var lang = (locale ?? "").ToLowerInvariant().Split('-', '_')[0];
        // Unmatched languages get a fresh default record on each call. The tag "ge" is looked up
        // as "ka".
        return Locales.TryGetValue(lang == "ge" ? "ka" : lang, out var s) ? s : new();
    }
}
