using System.Collections.Generic;

namespace Garvora.UI.Theme;

/// <summary>
/// Pure helpers for the theming contract, kept free of WPF state.
/// </summary>
public static class ThemeResolver
{
    /// <summary>
    /// Whether a window renders dark: the Kitchen palette is always dark;
    /// otherwise the choice decides, and a system choice follows the OS.
    /// </summary>
    public static bool IsDark(Preferences.ThemeChoice choice, bool systemIsDark,
        GarvoraPalette palette = GarvoraPalette.Brand) =>
        palette == GarvoraPalette.Kitchen || choice switch
        {
            Preferences.ThemeChoice.Light => false,
            Preferences.ThemeChoice.Dark => true,
            _ => systemIsDark,
        };

    /// <summary>
    /// Which token each role renders as for a palette and polarity. Under the
    /// Kitchen palette some roles map to their own tokens regardless of polarity.
    /// </summary>
    public static IEnumerable<(string Role, string Token)> Aliases(bool dark,
        GarvoraPalette palette = GarvoraPalette.Brand)
    {
        // Results are produced lazily, one per ThemePairs entry and in the same order, so each
        // enumeration reads ThemePairs again.
        foreach (var (role, light, darkToken) in GarvoraTokens.ThemePairs)
        {
            // A Kitchen entry wins whatever the polarity. Keys must match role names exactly, and
            // a role missing from KitchenMap falls through to its normal light or dark token.
            if (palette == GarvoraPalette.Kitchen && KitchenMap.TryGetValue(role, out var kitchen))
            {
                yield return (role, kitchen);
                continue;
            }
            // Outside Kitchen, and for Kitchen roles that have no entry in KitchenMap, the
            // polarity picks between the pair's two tokens.
            yield return (role, dark ? darkToken : light);
        }
    }

    /// <summary>Roles whose Kitchen value differs from <see cref="GarvoraTokens.ThemePairs"/>.</summary>
    private static readonly Dictionary<string, string> KitchenMap = new()
    {
        ["Garvora.Brand.Brand"] = "Garvora.Kitchen.Emerald",
        ["Garvora.Brand.Info"] = "Garvora.Kitchen.Sky",
        ["Garvora.Brand.Bg"] = "Garvora.Kitchen.Bg",
        ["Garvora.Brand.Surface"] = "Garvora.Kitchen.Surface",
        ["Garvora.Brand.SurfaceAlt"] = "Garvora.Kitchen.SurfaceAlt",
        ["Garvora.Brand.Border"] = "Garvora.Kitchen.Border",
        ["Garvora.Brand.TextPrimary"] = "Garvora.Kitchen.TextPrimary",
        ["Garvora.Brand.TextMuted"] = "Garvora.Kitchen.TextMuted",
        ["Garvora.Brand.TextFaint"] = "Garvora.Kitchen.TextFaint",
    };
}
