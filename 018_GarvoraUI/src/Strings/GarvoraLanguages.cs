using Garvora.UI.Localization;

namespace Garvora.UI.Strings;

/// <summary>
/// The catalogue of languages a Garvora interface can be shown in: the product's language set, each with
/// its own name and the culture tag its dates and numbers follow. <see cref="GarvoraLanguage"/> accepts no
/// code outside it.
/// </summary>
public static class GarvoraLanguages
{
    public static readonly GarvoraLanguageInfo[] All =
    [
        new("ka", "ქართული", "ka-GE"), new("en", "English", "en-US"), new("ru", "Русский", "ru-RU"),
        new("tr", "Türkçe", "tr-TR"), new("hy", "Հայերեն", "hy-AM"), new("zh", "中文", "zh-CN"),
        new("hi", "हिन्दी", "hi-IN"), new("es", "Español", "es-ES"), new("fr", "Français", "fr-FR"),
        new("ar", "العربية", "ar-SA"), new("bn", "বাংলা", "bn-BD"), new("pt", "Português", "pt-BR"),
        new("id", "Bahasa Indonesia", "id-ID"), new("ur", "اردو", "ur-PK"), new("de", "Deutsch", "de-DE"),
        new("ja", "日本語", "ja-JP"), new("ko", "한국어", "ko-KR"), new("vi", "Tiếng Việt", "vi-VN"),
        new("it", "Italiano", "it-IT"), new("pl", "Polski", "pl-PL"), new("uk", "Українська", "uk-UA"),
        new("fa", "فارسی", "fa-IR"), new("he", "עברית", "he-IL"), new("az", "Azərbaycan", "az-AZ"),
        new("kk", "Қазақша", "kk-KZ"), new("uz", "Uzbek", "uz-UZ"), new("ab", "Аҧсуа бызшәа", "ab"),
        new("sq", "Shqip", "sq-AL"), new("sr", "Српски", "sr-RS"), new("mk", "Македонски", "mk-MK"),
        new("bg", "Български", "bg-BG"), new("ro", "Română", "ro-RO"), new("el", "Ελληνικά", "el-GR"),
        new("nl", "Nederlands", "nl-NL"), new("mt", "Malti", "mt-MT"), new("sv", "Svenska", "sv-SE"),
        new("no", "Norsk", "nb-NO"), new("da", "Dansk", "da-DK"), new("fi", "Suomi", "fi-FI"),
        new("cs", "Čeština", "cs-CZ"), new("hu", "Magyar", "hu-HU"), new("hr", "Hrvatski", "hr-HR"),
        new("lt", "Lietuvių", "lt-LT"), new("th", "ภาษาไทย", "th-TH"), new("ms", "Bahasa Melayu", "ms-MY"),
    ];
}
