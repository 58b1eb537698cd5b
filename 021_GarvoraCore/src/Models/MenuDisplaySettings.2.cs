using System.Collections.Generic;

namespace Garvora.Core.Models;

/// <summary>
/// Menu display settings the API ships on the location-config routes:
/// the allergen advisory and its whole-string translations.
/// </summary>
public sealed record MenuDisplaySettings(
    string? AllergenDisclaimer = null,
    IReadOnlyDictionary<string, string>? AllergenDisclaimerTranslations = null)
{
    /// <summary>
    /// The disclaimer for <paramref name="lang"/>: the whole-string
    /// translation when present, otherwise the English
    /// <see cref="AllergenDisclaimer"/>. Falls back to the language's
    /// base tag ("en" for "en-AU"); an empty/missing translation or a
    /// missing map falls back silently. Null result → no disclaimer.
    /// </summary>
    public string? AllergenDisclaimerFor(string lang)
    {
        string? translated = null;
        if (!string.IsNullOrEmpty(lang)
            && AllergenDisclaimerTranslations is { } map)
        {
            // An exact tag wins; otherwise "en-AU" or "en_AU" is cut to "en" before the lookup.
            string key = map.ContainsKey(lang) ? lang : lang.Split('-', '_')[0];
            // A null translation value stays null here, so the English fallback below still
            // applies.
            if (map.TryGetValue(key, out string? v)) translated = v?.Trim();
        }

        // A blank or whitespace-only translation falls through to the English text, and blank
        // English text yields null.
        string? text = !string.IsNullOrEmpty(translated) ? translated : AllergenDisclaimer?.Trim();
        return string.IsNullOrEmpty(text) ? null : text;
    }
}
