namespace Garvora.UI.Localization;

/// <summary>One language a Garvora application interface can be shown in.</summary>
/// <param name="Code">The lower-case two-character BCP‑47 language subtag — the persisted token, so it must stay
/// one Garvora ships translations for.</param>
/// <param name="Name">The language's name in itself, never localized: a reader picking one needs to recognize
/// their own language, and this is what makes that possible from anywhere in the application.</param>
/// <param name="Tag">The BCP‑47 language tag handed to <c>CultureInfo</c> so dates and numbers follow the chosen
/// language rather than the operating system.</param>
public sealed record GarvoraLanguageInfo(string Code, string Name, string Tag);
