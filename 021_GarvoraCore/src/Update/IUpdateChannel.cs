namespace Garvora.Core.Update;

/// <summary>
/// Host-agnostic desktop update channel (Windows and Linux differ by one
/// platform credential). Owns its trusted source and fixed key id; the caller
/// owns the async context and forwards a generic progress sink so the shared
/// core takes no UI-framework type.
/// </summary>
public interface IUpdateChannel
{
    string Tag { get; }
    /// <summary>
    /// Checks tells whether this channel runs update checks at all.
    /// </summary>
    bool Checks { get; }
    Task<UpdateCheckResult> CheckAsync(string currentVersion, CancellationToken ct);
    /// <summary>
    /// found comes from a check; progress may be null and carries no UI-framework type.
    /// </summary>
    Task<UpdateInstallResult> InstallAsync(UpdateFound found, IProgress<double>? progress, CancellationToken ct);
}
