namespace Garvora.Core.Update;

/// <summary>Outcome of the explicit install action. Only <see cref="Failed"/> is a failure.</summary>
public enum UpdateInstallOutcome
{
    /// <summary>Installer launched and the app is closing (Windows).</summary>
    Closing,
    /// <summary>Installed (Linux); the user restarts on the next unlock.</summary>
    Installed,
    /// <summary>Linux: the system's own framework took over after a declined prompt.</summary>
    SystemHandled,
    /// <summary>Needs a manual step (notarization/install source); never fake-installs.</summary>
    Manual,
    /// <summary>
    /// Cancelled is not a failure; only Failed reports one.
    /// </summary>
    Cancelled,
    Failed,
}
