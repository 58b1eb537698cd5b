namespace Garvora.Core.Update;

/// <summary>The manual settings row's display state (independent of banner-hidden).</summary>
public enum UpdateRowStage
{
    /// <summary>
    /// Tracks the settings row only; hiding the banner leaves it unchanged.
    /// </summary>
    Idle,
    Checking,
    UpToDate,
    Available,
}
