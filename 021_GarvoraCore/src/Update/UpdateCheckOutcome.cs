namespace Garvora.Core.Update;

/// <summary>Outcome of the silent on-activation check. Failure is always silent.</summary>
public enum UpdateCheckOutcome
{
    Newer,
    UpToDate,
    /// <summary>
    /// Unavailable covers every failed check and stays silent.
    /// </summary>
    Unavailable,
}
