/*
 * Immutable draft of a location's web appearance settings, with value equality that compares the
 * translation map by content rather than by reference.
 */
using Garvora.Business.Data;

namespace Garvora.Business.Locations;

public sealed record WebAppearanceDraft(
    string AccentColor = "",
    string PageBackground = "",
    string FontFamily = "",
    string CornerStyle = "",
    string WelcomeText = "",
    IReadOnlyDictionary<string, string>? WelcomeTextTranslations = null
)
{
    /// <summary>
    /// Replaces a null constructor argument with an empty dictionary, so readers never need to
    /// null-check translations.
    /// </summary>
    public IReadOnlyDictionary<string, string> WelcomeTextTranslations { get; init; } =
        WelcomeTextTranslations ?? new Dictionary<string, string>();

    public bool Equals(WebAppearanceDraft? o) =>
        o is not null
        && AccentColor == o.AccentColor
        && PageBackground == o.PageBackground
        && FontFamily == o.FontFamily
        && CornerStyle == o.CornerStyle
        && WelcomeText == o.WelcomeText
        && Wire.SameMap(WelcomeTextTranslations, o.WelcomeTextTranslations);

    /// <summary>
    /// Hashes only two fields; drafts that are equal still hash alike, because Equals compares
    /// both.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(AccentColor, WelcomeText);
}
