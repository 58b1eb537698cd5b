namespace Garvora.Core.Telemetry;

/// <summary>
/// Implementations report failure through the result and do not throw for network faults.
/// </summary>
public interface ITelemetryTransport
{
    /// <summary>Network errors and timeouts map to status 0 instead of throwing.</summary>
    Task<TelemetryResponse> PostAsync(string url, string body, CancellationToken ct);

    /// <summary>
    /// Status GET of the ingest URL. Returns the body of a 2xx response of at most
    /// 65 536 characters; any other response or a network failure yields null.
    /// </summary>
    Task<string?> GetAsync(string url, CancellationToken ct);
}
