namespace Garvora.UI.Theme;

/// <summary>Condition reported by a state banner.</summary>
public enum StateBannerKind
{
    /// <summary>
    /// Info has no DefaultText case, so its default wording is empty.
    /// </summary>
    Offline, Waiting, Unfinished, Error, Info
}
