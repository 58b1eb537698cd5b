namespace Garvora.Core.Telemetry;

/// <summary>
/// Status-aware POST result. Status 0 is a network failure; 2xx is Ok; 429/503
/// may carry RetryAfterSec. The body of a 2xx is kept up to 65 536 characters.
/// </summary>
public sealed record TelemetryResponse(int Status, long? RetryAfterSec = null, string? Body = null)
{
    /// <summary>
    /// Status 0 and every non-2xx code, including 429/503, count as not Ok.
    /// </summary>
    public bool Ok => Status is >= 200 and <= 299;
}
