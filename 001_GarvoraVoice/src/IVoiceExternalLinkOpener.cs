namespace Garvora.Voice;

/// <summary>
/// Opens an external <c>https://</c> URL in the user's default browser (web-console deep link).
/// Separate from <see cref="IGarvoraDevicePlatformServices.TryLaunchUri"/> (OS / deep-link schemes only).
/// </summary>
public interface IVoiceExternalLinkOpener
{
    /// <summary>No-op for CLI, headless, or tests.</summary>
    public static IVoiceExternalLinkOpener Off { get; } = NoOpVoiceExternalLinkOpener.Instance;

    /// <summary>Fire-and-forget open. Returns <see langword="false"/> when the host cannot open (no browser, CLI, test).</summary>
    public bool OpenUrl(string url);
}

/// <summary>
/// Always reports failure, so callers fall back to showing the URL or skipping the open.
/// </summary>
public sealed class NoOpVoiceExternalLinkOpener : IVoiceExternalLinkOpener
{
    /// <summary>
    /// Stateless, so one shared instance serves all hosts.
    /// </summary>
    public static readonly NoOpVoiceExternalLinkOpener Instance = new();

    public bool OpenUrl(string url) => false;
}
