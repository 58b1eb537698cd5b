/*
 * Carries an exception's name, message and optional stack trace for telemetry.
 */
namespace Garvora.Core.Telemetry
{
    public sealed record TelemetryError(string Name, string Message, string? Stack = null);
}
