namespace Garvora.UI.Preferences;

/// <summary>
/// The three UI preferences Garvora persists: the <b>app theme</b>, the <b>UI density</b> and the
/// <b>language</b>. Persisted by <see cref="UiPreferencesStore"/> as a small JSON document.
/// </summary>
/// <param name="Theme">The app theme to use (<see cref="ThemeChoice.System"/> follows Windows' app mode).</param>
/// <param name="Density">The UI density to use.</param>
/// <param name="Language">
/// The preferred <see cref="Localization.GarvoraLanguageInfo.Code"/>, or <c>null</c> to follow the
/// Windows display language (see <see cref="Localization.GarvoraLanguage.Override"/>). Validated
/// against <see cref="Strings.GarvoraLanguages.All"/> on load: an unknown code falls back to
/// system, so a newer build's code downgrades cleanly.
/// </param>
/// <remarks>
/// Defaults and persistence live in <see cref="UiPreferencesStore"/>, <c>Default</c> here is just
/// the library fallback (follow the system; normal density; follow the system language).
/// </remarks>
public sealed record UiPreferences(
    ThemeChoice Theme = ThemeChoice.System,
    UiDensity Density = UiDensity.Normal,
    string? Language = null)
{
    /// <summary>The library-level fallback: follow the system theme, normal density, and the system language.</summary>
    public static UiPreferences Default { get; } = new();
}
