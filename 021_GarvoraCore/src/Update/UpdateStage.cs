namespace Garvora.Core.Update;

public enum UpdateStage
{
    /// <summary>
    /// Member zero, so a default stage is Hidden.
    /// </summary>
    Hidden,
    Offered,
    Waiting,
    Downloading,
    Installing,
    /// <summary>Installed; overlay holds until the next unlock.</summary>
    Installed,
    /// <summary>Manual step only; no install fake.</summary>
    Manual,
    Failed,
}
