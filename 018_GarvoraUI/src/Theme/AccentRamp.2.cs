/*
 * Builds seven-step accent ramps from 0xRRGGBB values. The three light steps blend the accent
 * toward white at 25, 50 and 70 percent, Dark1 and Dark2 are given, and Dark3 blends Dark2 30
 * percent toward black. For returns Kitchen for that palette and Brand otherwise.
 */
using System;

namespace Garvora.UI.Theme;

/// <summary>
/// A palette's brand ramp: the accent, three steps mixed toward white and
/// three darker steps.
/// </summary>
public sealed record AccentRamp(
    uint Accent, uint Light1, uint Light2, uint Light3, uint Dark1, uint Dark2, uint Dark3)
{
    public static AccentRamp Brand { get; } = From(accent: 0x10B981, dark1: 0x059669, dark2: 0x047857);

    public static AccentRamp Kitchen { get; } = From(accent: 0x059669, dark1: 0x059669, dark2: 0x047857);

    public static AccentRamp For(GarvoraPalette palette) =>
        palette == GarvoraPalette.Kitchen ? Kitchen : Brand;

    private static AccentRamp From(uint accent, uint dark1, uint dark2) => new(
        accent,
        Mix(accent, 0xFFFFFF, 0.25),
        Mix(accent, 0xFFFFFF, 0.50),
        Mix(accent, 0xFFFFFF, 0.70),
        dark1, dark2, Mix(dark2, 0x000000, 0.30));

    /// <summary>
    /// Blends each 8-bit channel on its own and rounds; only the low 24 bits are read. Example: red
    /// 0x10 toward 0xFF at 0.25 gives 16 + 239 × 0.25 = 75.75, rounded to 76.
    /// </summary>
    public static uint Mix(uint a, uint b, double t)
    {
        static uint C(uint c, int shift) => (c >> shift) & 0xFF;
        static uint Blend(uint x, uint y, double u) => (uint)Math.Round(x + ((double)y - x) * u);
        return Blend(C(a, 16), C(b, 16), t) << 16 | Blend(C(a, 8), C(b, 8), t) << 8 | Blend(C(a, 0), C(b, 0), t);
    }

    /// <summary>WCAG 2.x relative luminance of an sRGB color.</summary>
    public static double Luminance(uint rgb)
    {
        static double Lin(uint c)
        {
            var x = c / 255d;
            return x <= 0.03928 ? x / 12.92 : Math.Pow((x + 0.055) / 1.055, 2.4);
        }
        return 0.2126 * Lin((rgb >> 16) & 0xFF) + 0.7152 * Lin((rgb >> 8) & 0xFF) + 0.0722 * Lin(rgb & 0xFF);
    }

    public static double Contrast(uint a, uint b)
    {
        var la = Luminance(a);
        var lb = Luminance(b);
        // The ratio runs from 1 (equal luminance) to 21 (black on white), and the order of the
        // arguments does not matter.
        return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
    }
}
