/*
 * Records the page URL, route and visibility, each one optional.
 */
namespace Garvora.Core.Telemetry
{
    public sealed record TelemetryPage(string? Url = null, string? Route = null, bool? Visible = null);
}
