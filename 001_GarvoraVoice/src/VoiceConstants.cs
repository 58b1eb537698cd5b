/*
 * Shared settings for the voice feature: an assistant route, a call timeout, history and
 * transcript limits, a map from base language codes to default regional tags, and the set of
 * languages listed for cloud speech recognition.
 */
namespace Garvora.Voice;

public static class VoiceConstants
{
    public const string VoiceAssistantPath = "/voice-assistant";
    public static readonly System.TimeSpan CallTimeout = System.TimeSpan.FromSeconds(45);
    public const int MaxHistoryItems = 5;
    public const int MaxTranscriptLen = 400;

    /// <summary>
    /// Keys are lowercase base codes compared ordinally; "no" maps to nb-NO, and "ab" has no
    /// region.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlyDictionary<string, string> LangTags =
        new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal) {
            ["ka"] = "ka-GE", ["en"] = "en-US", ["ru"] = "ru-RU", ["tr"] = "tr-TR", ["hy"] = "hy-AM",
            ["zh"] = "zh-CN", ["hi"] = "hi-IN", ["es"] = "es-ES", ["fr"] = "fr-FR", ["ar"] = "ar-SA",
            ["bn"] = "bn-BD", ["pt"] = "pt-BR", ["id"] = "id-ID", ["ur"] = "ur-PK", ["de"] = "de-DE",
            ["ja"] = "ja-JP", ["ko"] = "ko-KR", ["vi"] = "vi-VN", ["it"] = "it-IT", ["pl"] = "pl-PL",
            ["uk"] = "uk-UA", ["fa"] = "fa-IR", ["he"] = "he-IL", ["az"] = "az-AZ", ["kk"] = "kk-KZ",
            ["uz"] = "uz-UZ", ["ab"] = "ab", ["sq"] = "sq-AL", ["sr"] = "sr-RS", ["mk"] = "mk-MK",
            ["bg"] = "bg-BG", ["ro"] = "ro-RO", ["el"] = "el-GR", ["nl"] = "nl-NL", ["mt"] = "mt-MT",
            ["sv"] = "sv-SE", ["no"] = "nb-NO", ["da"] = "da-DK", ["fi"] = "fi-FI", ["cs"] = "cs-CZ",
            ["hu"] = "hu-HU", ["hr"] = "hr-HR", ["lt"] = "lt-LT", ["th"] = "th-TH", ["ms"] = "ms-MY",
        };

    /// <summary>
    /// Unknown codes pass through unchanged, so "en" gives "en-US" and "xx" stays "xx";
    /// DictationLocale uses this as its third fallback.
    /// </summary>
    public static string Bcp47(string locale) => LangTags.TryGetValue(locale, out var tag) ? tag : locale;

    /// <summary>
    /// Ordinal comparison means lookups need lowercase base codes.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlySet<string> CloudSttLocales =
        new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal) { "ka", "ab", "mt" };
}
