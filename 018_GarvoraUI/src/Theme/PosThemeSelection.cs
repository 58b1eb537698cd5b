/*
 * Resolves a preset POS theme, then tries a hex accent on it, recording whether the accent was
 * applied or rejected.
 */
namespace Garvora.UI.Theme;

/// <summary>Resolved POS theme together with the outcome of the requested accent.</summary>
public sealed record PosThemeSelection(
    GarvoraPosTheme Theme,
    bool AccentApplied,
    bool AccentRejected)
{
    public static PosThemeSelection Resolve(
        string? themeId,
        string? themeBase = null,
        string? accent = null)
    {
        var presetTheme = GarvoraPosThemes.Resolve(themeId, themeBase);
        // An accent ParseHex cannot read leaves the preset with both flags false.
        if (GarvoraPosAccent.ParseHex(accent) is null)
        {
            return new PosThemeSelection(presetTheme, false, false);
        }

        var accentedTheme = GarvoraPosThemes.WithAccent(presetTheme, accent);
        // A readable accent WithAccent still refuses keeps the preset and marks it rejected.
        if (accentedTheme is null)
        {
            return new PosThemeSelection(presetTheme, false, true);
        }

        return new PosThemeSelection(accentedTheme, true, false);
    }
}
