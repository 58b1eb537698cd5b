namespace Garvora.Voice;

// Supplies voice-command context from the apps: the profile's menu data and
// the current workspace page.
public interface IVoiceContextProvider
{
    // e.g. "es-ES".
    string Locale();

    /// <summary>
    /// Compact snapshots sent to the backend as context for interpreting commands.
    /// </summary>
    IReadOnlyList<CategoryCompact> MenuData();
    IReadOnlyList<LocationCompact> Locations();

    // The page the voice is being spoken from.
    string CurrentPage();

    // Free-text app facts.
    string AppContext();
}
