using Garvora.Business.Common;

namespace Garvora.Business.ShiftTasks;

/// <summary>
/// Localized strings for task title/description translation, resolved by locale.
/// </summary>
public sealed record ShiftTaskTranslateText
{
    /// <summary>Default English locale.</summary>
    public static readonly ShiftTaskTranslateText En = new();

    /// <summary>Russian locale.</summary>
    public static readonly ShiftTaskTranslateText Ru = new()
    {
        TranslatedBy = "Переведено ИИ через polza.ai",
        Badge = "ИИ-перевод через polza.ai",
        ShowOriginal = "Оригинал",
        ShowTranslation = "Перевод",
        OriginalLanguageTemplate = "Язык оригинала: {lang}",
        Pending = "Переводится…",
        ConsentOff = "Перевод выключен: нет согласия владельца аккаунта",
        Paused = "Перевод приостановлен",
        EditOriginal = "Вы правите оригинал",
    };

    /// <summary>Georgian locale.</summary>
    public static readonly ShiftTaskTranslateText Ka = new()
    {
        TranslatedBy = "თარგმნა ხელოვნურმა ინტელექტმა polza.ai-ის მეშვეობით",
        Badge = "AI-თარგმანი polza.ai-ის მეშვეობით",
        ShowOriginal = "ორიგინალი",
        ShowTranslation = "თარგმანი",
        OriginalLanguageTemplate = "ორიგინალის ენა: {lang}",
        Pending = "ითარგმნება…",
        ConsentOff = "თარგმანი გამორთულია: ანგარიშის მფლობელს თანხმობა არ მიუცია",
        Paused = "თარგმანი შეჩერებულია",
        EditOriginal = "თქვენ არედაქტირებთ ორიგინალს",
    };

    /// <summary>Credit line for the AI translation.</summary>
    public string TranslatedBy { get; init; } = "Translated by AI via polza.ai";

    /// <summary>Compact badge for list and detail pages.</summary>
    public string Badge { get; init; } = "AI translation via polza.ai";

    /// <summary>Toggle to the original text.</summary>
    public string ShowOriginal { get; init; } = "Original";

    /// <summary>Toggle to the translation.</summary>
    public string ShowTranslation { get; init; } = "Translation";

    /// <summary>The original's language, with a <c>{lang}</c> placeholder.</summary>
    public string OriginalLanguageTemplate { get; init; } = "Original language: {lang}";

    /// <summary>Shown while the translation is pending.</summary>
    public string Pending { get; init; } = "Translating…";

    /// <summary>Shown when the account owner has not consented to translation.</summary>
    public string ConsentOff { get; init; } = "Translation is off: the account owner hasn't given consent";

    /// <summary>Translation is switched off.</summary>
    public string Paused { get; init; } = "Translation is paused";

    /// <summary>Shown while the original text is edited.</summary>
    public string EditOriginal { get; init; } = "You are editing the original text";

    /// <summary>Label for the task original's language.</summary>
    public string OriginalLanguage(string code)
        => OriginalLanguageTemplate.Replace("{lang}", Languages.Name(code), StringComparison.Ordinal);

    /// <summary>Status text for a translation that is not available yet.</summary>
    public string Wait(TrWait w) => w switch
    {
        TrWait.ConsentOff => ConsentOff,
        TrWait.Paused => Paused,
        _ => Pending,
    };

    /// <summary>Returns the strings for a language code; codes without strings fall back to English.</summary>
    public static ShiftTaskTranslateText For(string lang)
    {
        // The switch compares the normalized code rather than the raw argument, so null and empty
        // both resolve to English.
        var code = ShiftTasksCodec.NormLang(lang);
        // The ru and ka arms come before the default arm, so the locale table is never consulted
        // for them. Any other code is looked up in ShiftTaskTranslateLocales, and a null result
        // falls back to the shared En instance.
        return code switch
        {
            null or "" or "en" => En,
            "ru" => Ru,
            "ka" => Ka,
            _ => ShiftTaskTranslateLocales.Get(code) ?? En,
        };
    }
}
