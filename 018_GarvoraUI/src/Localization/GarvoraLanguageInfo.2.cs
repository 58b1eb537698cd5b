namespace Garvora.UI.Localization;

/// <summary>One supported language. <see cref="Code"/> is the language key matched by <see cref="GarvoraLanguage.Of(string?)"/> (see <see cref="GarvoraLanguage.Key(string?)"/>).</summary>
/// <param name="Code">The language key (e.g. "en", "de").</param>
/// <param name="Name">The language's own display name (e.g. "English", "Deutsch").</param>
/// <param name="Tag">The culture name used for <see cref="GarvoraLanguage.Culture"/>.</param>
public sealed record GarvoraLanguageInfo(string Code, string Name, string Tag);
