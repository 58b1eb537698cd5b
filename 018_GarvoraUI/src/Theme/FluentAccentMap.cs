namespace Garvora.UI.Theme;

/// <summary>
/// The Fluent theme resources that carry the accent colour. Fluent builds its accent brushes from the
/// accent colours once, at load, so re-colouring <c>SystemColors.AccentColor*</c> alone leaves them as they
/// were: <see cref="GarvoraTheme"/> writes each of them again from the Garvora ramp.
/// </summary>
public static class FluentAccentMap
{
    /// <summary>Fluent gradient brushes whose stops may use an accent colour.</summary>
    public static readonly string[] GradientKeys =
    [
        "AccentControlElevationBorderBrush",
        "TextControlElevationBorderFocusedBrush",
    ];

    /// <summary>The ramp colour (0xRRGGBB) of a shade.</summary>
    public static uint Shade(AccentRamp ramp, AccentShade shade) => shade switch
    {
        AccentShade.Light1 => ramp.Light1,
        AccentShade.Light2 => ramp.Light2,
        AccentShade.Light3 => ramp.Light3,
        AccentShade.Dark1 => ramp.Dark1,
        AccentShade.Dark2 => ramp.Dark2,
        AccentShade.Dark3 => ramp.Dark3,
        _ => ramp.Accent,
    };

    /// <summary>
    /// Each Fluent accent brush with its colour and opacity: Fluent's light theme uses the dark
    /// shades, its dark theme the light ones.
    /// </summary>
    public static IEnumerable<(string Key, uint Color, double Alpha)> For(AccentRamp ramp, bool dark)
    {
        foreach (var (key, light, darkShade, alpha) in Map)
            yield return (key, Shade(ramp, dark ? darkShade : light), alpha);
    }

    private static readonly (string Key, AccentShade Light, AccentShade Dark, double Alpha)[] Map =
    [
        ("AccentFillColorDefaultBrush", AccentShade.Dark1, AccentShade.Light2, 1),
        ("AccentFillColorSecondaryBrush", AccentShade.Dark1, AccentShade.Light2, 0.9),
        ("AccentFillColorTertiaryBrush", AccentShade.Dark1, AccentShade.Light2, 0.8),
        ("AccentFillColorSelectedTextBackgroundBrush", AccentShade.Accent, AccentShade.Accent, 1),
        ("AccentTextFillColorPrimaryBrush", AccentShade.Dark2, AccentShade.Light3, 1),
        ("AccentTextFillColorSecondaryBrush", AccentShade.Dark3, AccentShade.Light3, 1),
        ("AccentTextFillColorTertiaryBrush", AccentShade.Dark1, AccentShade.Light2, 1),
        ("AccentButtonBackground", AccentShade.Dark1, AccentShade.Light2, 1),
        ("AccentButtonBackgroundPointerOver", AccentShade.Dark1, AccentShade.Light2, 0.9),
        ("AccentButtonBackgroundPressed", AccentShade.Dark1, AccentShade.Light2, 0.8),
        ("SystemFillColorAttentionBrush", AccentShade.Accent, AccentShade.Light2, 1),
    ];
}
