namespace Garvora.Camera;

/// <summary>
/// Shell-supplied environment values: the app version, the camera data
/// directory, an optional diagnostics sink and device readings.
/// </summary>
public sealed class CameraEnvironment
{
    /// <summary>App version, stored at registration.</summary>
    public required string AppVersion { get; init; }

    /// <summary>Camera data directory (log file location).</summary>
    public required string DataDir { get; init; }

    /// <summary>Optional diagnostics sink (platform log / print console).</summary>
    public Action<string>? Log { get; init; }

    /// <summary>Battery percent, or -1 when unknown/unsupported.</summary>
    public Func<int> BatteryPct { get; init; } = () => -1;

    /// <summary>Wi-Fi signal strength in dBm, or 0 when unknown.</summary>
    public Func<int> WifiRssi { get; init; } = () => 0;

    /// <summary>Whether microphone permission is already held.</summary>
    public Func<bool> MicrophoneAllowed { get; init; } = () => true;

    /// <summary>Current UTC epoch milliseconds.</summary>
    public Func<long> Now { get; init; } = () =>
        DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
}
