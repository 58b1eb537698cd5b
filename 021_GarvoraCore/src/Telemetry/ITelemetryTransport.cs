namespace Garvora.Core.Telemetry;

/// <summary>HTTP over the telemetry host, signed by the caller. A transport failure means
/// the line is unreachable (nothing arrived).</summary>
public interface ITelemetryTransport
{
    /// <summary>
    /// A returned response means the host was reached; a transport failure means nothing arrived.
    /// </summary>
    Task<TelemetryResponse> PostAsync(string url, string body, CancellationToken ct);
    Task<string> GetAsync(string url, CancellationToken ct);
}
