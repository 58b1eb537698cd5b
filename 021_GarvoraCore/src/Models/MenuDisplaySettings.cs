/*
 * Holds optional menu display text and picks the allergen disclaimer for a language: a trimmed
 * translation wins, otherwise the trimmed shared disclaimer is used.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Garvora.Core.Models;

/// <summary>
/// Optional display-side settings applied to rendered menu items.
/// </summary>
public sealed record MenuDisplaySettings(
    string? AllergenDisclaimer = null,
    IReadOnlyDictionary<string, string>? AllergenDisclaimerTranslations = null)
{
    public string? AllergenDisclaimerFor(string? lang)
    {
        string? localized = null;
        if (!string.IsNullOrEmpty(lang) && AllergenDisclaimerTranslations is { } map)
        {
            // An exact key match is used first; otherwise the base tag is tried, so "de-AT" or
            // "de_AT" looks up "de".
            var key = map.ContainsKey(lang) ? lang : lang.Split(['-', '_'])[0];
            if (map.TryGetValue(key, out var v))
                localized = v?.Trim();
        }
        var shared = AllergenDisclaimer?.Trim();
        var pick = !string.IsNullOrEmpty(localized) ? localized : shared;
        // Text that is whitespace only trims to empty, so the method returns null for it.
        return string.IsNullOrEmpty(pick) ? null : pick;
    }
}
