using Garvora.Core.Config;

namespace Garvora.Core.Telemetry;

/// <summary>What <see cref="ErrorTelemetry"/> stamps on every report and where it keeps its queue.</summary>
public sealed record ErrorTelemetryOptions
{
    /// <summary>The product name, e.g. "pos"; the app is the platform prefix plus this.</summary>
    public required string Product { get; init; }
    public required string Version { get; init; }
    /// <summary>The brand whose API receives the reports; read on every report.</summary>
    public Func<BrandInfo> Brand { get; init; } = () => SessionBrand.Shared.Current;
    public string Env { get; init; } = "production";
    /// <summary>"windows" or "linux".</summary>
    public string Platform { get; init; } = OperatingSystem.IsLinux() ? "linux" : "windows";
    /// <summary>Null takes <see cref="TelemetryBuildInfo.Current"/>.</summary>
    public TelemetryRelease? Release { get; init; }
    /// <summary>Where the queue survives a crash; null keeps it in memory only.</summary>
    public string? PendingDirectory { get; init; }
    public Func<string?>? Route { get; init; }
    public Func<string?>? Location { get; init; }
    public Func<string>? SupportCode { get; init; }
    /// <summary>Forces Shadow or Enforce instead of the server's flag projection.</summary>
    public TelemetryMode? V2Mode { get; init; }
}
