namespace Garvora.Business.Common;

/// <summary>Resolves a multilingual name for a locale, falling back to the base language and then the plain name.</summary>
public static class Localize
{
    /// <summary>
    /// Lookup order: exact locale, then base code, then name. A blank or whitespace translation is
    /// treated as missing. For example, with "pt-BR" and only "pt" present, the "pt" value is
    /// returned.
    /// </summary>
    public static string Localized(string name, IReadOnlyDictionary<string, string>? translations, string locale)
    {
        if (translations is null) return name;
        if (translations.TryGetValue(locale, out var exact) && !string.IsNullOrWhiteSpace(exact)) return exact;
        // Splits on '-' or '_' so that "en-US" and "en_US" both reduce to "en". A locale with
        // neither separator reduces to itself.
        var baseCode = locale.Split('-', '_')[0];
        if (translations.TryGetValue(baseCode, out var baseHit) && !string.IsNullOrWhiteSpace(baseHit)) return baseHit;
        return name;
    }
}
