namespace Garvora.Pos.Catalog;

using System.Globalization;
using System.Text.Json.Nodes;

/// <summary>
/// The screen look: a panel style, an accent colour and the derived panel
/// tones. Pure value; the platform maps tones to brushes and supplies the
/// control-text legibility fix; the accent itself is what adaptive
/// accent-coloured UI uses.
/// </summary>
public sealed record PosScreenTheme(
    string PanelStyle,
    uint Accent
)
{
    /// <summary>
    /// The default accent, an orange.
    /// </summary>
    public const uint DefaultAccent = 0xF97316;

    /// <summary>
    /// The tones of the selected <see cref="PanelStyle"/>, <c>null</c> on an
    /// unknown style.
    /// </summary>
    public PosThemeColors? Colors =>
        PosScreenCatalog.Themes.GetValueOrDefault(PanelStyle);

    /// <summary>
    /// Whether the selected style is the dark canvas palette: true for dark
    /// and navy, false otherwise.
    /// </summary>
    public bool IsDarkPalette =>
        PanelStyle is "dark" or "navy";

    /// <summary>
    /// The panel tones <b>only when</b> the selected style's palette matches
    /// the app chrome: dark palettes pair with app-dark, light palettes with
    /// app-light. <c>null</c> otherwise.
    /// </summary>
    public PosThemeColors? PaletteFor(bool appDark) =>
        IsDarkPalette != appDark ? null : Colors;

    /// <summary>
    /// <c>#RRGGBB</c> to its 24-bit value, or <c>null</c> when
    /// <paramref name="s"/> is not such a string.
    /// </summary>
    public static uint? ParseHex(string s) =>
        s.Length == 7 && s[0] == '#' && uint.TryParse(s.AsSpan(1), NumberStyles.HexNumber, null, out var rgb)
            ? rgb
            : null;

    /// <summary>
    /// Identifiers accepted as panel styles.
    /// </summary>
    private static readonly HashSet<string> PanelStyles =
        new(["light", "warm", "dark", "navy"], StringComparer.Ordinal);

    /// <summary>
    /// Reads only the known keys of an appearance object: an unknown,
    /// absent, mistyped or malformed value keeps that key's default.
    /// </summary>
    public static PosScreenTheme Of(JsonObject? appearance)
    {
        string? StringKey(string k) =>
            appearance?[k] is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String
                ? v.GetValue<string>()
                : null;

        var style = StringKey("panelStyle");
        // An unknown or missing style falls back to light, so Colors is non-null whenever the
        // catalog defines light.
        var panelStyle = style is not null && PanelStyles.Contains(style) ? style : "light";
        // Anything but exactly #RRGGBB keeps the default accent; three-digit and alpha forms are
        // rejected.
        var rgb = StringKey("accent") is { } hex ? ParseHex(hex) : null;
        uint accent = rgb ?? DefaultAccent;

        return new(panelStyle, accent);
    }

    /// <summary>
    /// WCAG relative luminance of a 24-bit sRGB colour, 0 (black) to 1
    /// (white), from linearised channels.
    /// </summary>
    public static double Luminance(uint rgb)
    {
        static double Lin(uint c)
        {
            var v = c / 255.0;
            // Standard sRGB linearisation; for example channel 255 gives 1.0 and channel 0 gives
            // 0.
            return v <= 0.03928 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
        }

        return 0.2126 * Lin(rgb >> 16 & 0xFF) + 0.7152 * Lin(rgb >> 8 & 0xFF) + 0.0722 * Lin(rgb & 0xFF);
    }

    /// <summary>
    /// WCAG contrast ratio between two colours, 1:1 (identical) up to 21:1.
    /// </summary>
    public static double Contrast(uint a, uint b)
    {
        var la = Luminance(a);
        var lb = Luminance(b);
        var hi = Math.Max(la, lb);
        var lo = Math.Min(la, lb);
        // The 0.05 offsets keep black from dividing by zero: white on black gives 1.05 / 0.05 =
        // 21.
        return (hi + 0.05) / (lo + 0.05);
    }

    /// <summary>
    /// Channel-wise mix of two colours, ties rounding away from zero:
    /// <c>t</c> 0 gives <paramref name="a"/>, 1 gives <paramref name="b"/>.
    /// </summary>
    public static uint Mix(uint a, uint b, double t)
    {
        uint Ch(uint c, int sh) => c >> sh & 0xFF;
        // Each channel blends separately; for example 0x00 and 0xFF at t = 0.5 gives 127.5,
        // rounded to 128.
        uint Blend(int sh) => (uint)Math.Round(Ch(a, sh) + (Ch(b, sh) - (double)Ch(a, sh)) * t, MidpointRounding.AwayFromZero);
        return Blend(16) << 16 | Blend(8) << 8 | Blend(0);
    }

    /// <summary>
    /// The accent itself when its contrast against
    /// <paramref name="surface"/> is at least 3:1, else a mix with the
    /// surface's opposite end in 10 % steps up to 90 % and plain black or
    /// white as the last resort.
    /// </summary>
    public static uint ReadableAccent(uint accent, uint surface)
    {
        if (Contrast(accent, surface) >= 3)
        {
            return accent;
        }

        // Lightening against a dark surface and darkening against a light one is what raises
        // contrast; the 0.5 split is on luminance, not on channel values.
        var end = Luminance(surface) < 0.5 ? 0xFFFFFFu : 0x000000u;
        // Steps run 10 % to 90 %; the first that reaches 3:1 keeps the most of the accent's hue.
        for (var pct = 1; pct < 10; pct++)
        {
            var candidate = Mix(accent, end, pct / 10.0);
            if (Contrast(candidate, surface) >= 3)
            {
                return candidate;
            }
        }

        // Pure black or white is returned without checking, so the 3:1 target may still be missed
        // on a mid-luminance surface.
        return end;
    }

    /// <summary>
    /// The legible ink on an accent fill: white unless its contrast falls
    /// below the dark ink's.
    /// </summary>
    public static uint OnAccent(uint accent) =>
        Contrast(accent, 0xFFFFFF) >= Contrast(accent, 0x111827) ? 0xFFFFFFu : 0x111827u;

}
