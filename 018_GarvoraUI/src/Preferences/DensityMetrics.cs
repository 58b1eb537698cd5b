using Garvora.UI.Controls;

namespace Garvora.UI.Preferences;

/// <summary>
/// Spacing-and-type scale used to follow a window's <see cref="UiDensity"/>. These are plain
/// numbers (WPF-free) so the mapping can be unit-tested independently of the XAML.
/// </summary>
/// <param name="ControlMinHeight">Minimum height of interactive controls — the touch-target floor.</param>
/// <param name="FontSize">Base body text size.</param>
/// <param name="TitleFontSize">Dialog titles / card headers.</param>
/// <param name="CaptionFontSize">Hints, badges, the subtle meta line.</param>
/// <param name="IconSize">Leading icons on list items and navigation entries.</param>
/// <param name="HorizontalPadding">Default horizontal inset.</param>
/// <param name="VerticalPadding">Default vertical inset.</param>
/// <param name="ListItemMinHeight">Minimum height of a <see cref="GarvoraListItem"/> row.</param>
/// <param name="NavItemMinHeight">Minimum height of a navigation entry (a nav rail item, or a bar item on small windows).</param>
/// <param name="Spacing">Base inter-element spacing.</param>
public sealed record DensityMetrics(
    double ControlMinHeight,
    double FontSize,
    double TitleFontSize,
    double CaptionFontSize,
    double IconSize,
    double HorizontalPadding,
    double VerticalPadding,
    double ListItemMinHeight,
    double NavItemMinHeight,
    double Spacing)
{
    /// <summary>The normal-density scale.</summary>
    public static DensityMetrics Normal { get; } = new(
        ControlMinHeight: 32,
        FontSize: 14,
        TitleFontSize: 20,
        CaptionFontSize: 12,
        IconSize: 16,
        HorizontalPadding: 12,
        VerticalPadding: 6,
        ListItemMinHeight: 40,
        NavItemMinHeight: 40,
        Spacing: 8);

    /// <summary>The large-density scale: every control, icon, label, and padding larger than <see cref="Normal"/>.</summary>
    public static DensityMetrics Large { get; } = new(
        ControlMinHeight: 48,
        FontSize: 18,
        TitleFontSize: 26,
        CaptionFontSize: 15,
        IconSize: 24,
        HorizontalPadding: 18,
        VerticalPadding: 10,
        ListItemMinHeight: 56,
        NavItemMinHeight: 56,
        Spacing: 12);

    /// <summary>The scale for a density.</summary>
    public static DensityMetrics For(UiDensity density)
        => density == UiDensity.Large ? Large : Normal;

    /// <summary>The minimum touch-target size, met by the large density's controls.</summary>
    public const double TouchTargetMin = 48;
}
