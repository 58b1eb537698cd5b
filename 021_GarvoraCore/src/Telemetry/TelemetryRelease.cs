/*
 * Identifies a release by its Sha, with optional At and BuildId.
 */
namespace Garvora.Core.Telemetry
{
    public sealed record TelemetryRelease(string Sha, string? At = null)
    {
        public string? BuildId { get; init; }
    }
}
