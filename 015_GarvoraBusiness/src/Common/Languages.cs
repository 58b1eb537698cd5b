/*
 * Maps language codes to display names prefixed with a flag emoji. It also gives the seed codes
 * for a new location and formats any code for display through Name. The data is static and built
 * once, and every code in Defaults is also a key in Names.
 */
namespace Garvora.Business.Common;

/// <summary>
/// Keys are lowercase codes, so lookups must pass the same lowercase form.
/// </summary>
public static class Languages
{
    /// <summary>Public language list.</summary>
    public static readonly IReadOnlyDictionary<string, string> Names = new Dictionary<string, string>
    {
        ["ka"] = "🇬🇪 ქართული",
        ["en"] = "🇺🇸 English",
        ["ru"] = "🇷🇺 Русский",
        ["tr"] = "🇹🇷 Türkçe",
        ["hy"] = "🇦🇲 Հայերեն",
        ["zh"] = "🇨🇳 中文",
        ["hi"] = "🇮🇳 हिन्दी",
        ["es"] = "🇪🇸 Español",
        ["fr"] = "🇫🇷 Français",
        ["ar"] = "🇸🇦 العربية",
        ["bn"] = "🇧🇩 বাংলা",
        ["pt"] = "🇵🇹 Português",
        ["id"] = "🇮🇩 Bahasa Indonesia",
        ["ur"] = "🇵🇰 اردو",
        ["de"] = "🇩🇪 Deutsch",
        ["ja"] = "🇯🇵 日本語",
        ["ko"] = "🇰🇷 한국어",
        ["vi"] = "🇻🇳 Tiếng Việt",
        ["it"] = "🇮🇹 Italiano",
        ["pl"] = "🇵🇱 Polski",
        ["uk"] = "🇺🇦 Українська",
        ["fa"] = "🇮🇷 فارسی",
        ["he"] = "🇮🇱 עברית",
        ["az"] = "🇦🇿 Azərbaycan",
        ["kk"] = "🇰🇿 Қазақша",
        ["uz"] = "🇺🇿 Uzbek",
        ["ab"] = "🇬🇪 Аҧсуа бызшәа",
        ["sq"] = "🇦🇱 Shqip",
        ["sr"] = "🇷🇸 Српски",
        ["mk"] = "🇲🇰 Македонски",
        ["bg"] = "🇧🇬 Български",
        ["ro"] = "🇷🇴 Română",
        ["el"] = "🇬🇷 Ελληνικά",
        ["nl"] = "🇳🇱 Nederlands",
        ["mt"] = "🇲🇹 Malti",
        ["sv"] = "🇸🇪 Svenska",
        ["no"] = "🇳🇴 Norsk",
        ["da"] = "🇩🇰 Dansk",
        ["fi"] = "🇫🇮 Suomi",
        ["cs"] = "🇨🇿 Čeština",
        ["hu"] = "🇭🇺 Magyar",
        ["hr"] = "🇭🇷 Hrvatski",
        ["lt"] = "🇱🇹 Lietuvių",
        ["th"] = "🇹🇭 ภาษาไทย",
        ["ms"] = "🇲🇾 Bahasa Melayu",
    };

    /// <summary>Seed set for a new location.</summary>
    public static readonly IReadOnlyList<string> Defaults = ["ka", "en", "ru"];

    /// <summary>
    /// Returns the listed name when the code is a key, and otherwise the code uppercased, e.g. "sw"
    /// gives "SW". The dictionary uses the default case-sensitive comparer, so "EN" misses and
    /// returns "EN". A null code throws from TryGetValue.
    /// </summary>
    public static string Name(string code) => Names.TryGetValue(code, out var n) ? n : code.ToUpperInvariant();
}
