using System.Windows;
using System.Windows.Media;
using WFColor = System.Windows.Media.Color;

namespace Garvora.UI.Theme;

public enum AccentShade
{
    /// <summary>
    /// None is the default value.
    /// </summary>
    None, Accent, Light1, Light2, Light3, Dark1, Dark2, Dark3
}

public enum GarvoraPalette { Brand, Kitchen }
/// <summary>
/// Semantic status tone — Garvora.UI.Theme.StatusToneKeys is the single source for the brush/text/border/glyph keys of a tone.
/// Color never stands alone: the concrete wording comes from UiStrings.
/// </summary>
public enum StatusTone
{
    /// <summary>
    /// Neutral is the default value and the StatusChip default.
    /// </summary>
    Neutral, Brand, Success, Warning, Danger, Info, Accent
}
