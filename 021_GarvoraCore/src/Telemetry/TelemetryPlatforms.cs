namespace Garvora.Core.Telemetry;

/// <summary>The per-platform names of the desktop telemetry: "windows" or "linux".</summary>
public static class TelemetryPlatforms
{
    /// <summary>Prefixed to the product to name the app: "win-pos", "linux-pos".</summary>
    public static string AppPrefix(string platform) => platform == "linux" ? "linux-" : "win-";

    /// <summary>The v1 batch's sdk name.</summary>
    public static string SdkName(string platform) => platform == "linux" ? "garvora-linux/1" : ErrorTelemetry.SdkName;
}
