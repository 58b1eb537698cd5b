/*
 * Carries render acceleration, backend name and optional display measurements as an immutable
 * record, leaving unset optional facts null.
 */
using Garvora.Core.Resources;

namespace Garvora.Platform.Resources;

/// <summary>Descriptive render facts. No product policy lives here.</summary>
public sealed record WindowsRenderFacts(
    RenderAcceleration Acceleration,
    string Backend,
    int? Tier = null,
    double? Scale = null,
    int? MonitorCount = null,
    long? ViewportPixels = null)
{
    /// <summary>
    /// Fallback when nothing is known, with all optional facts left null.
    /// </summary>
    public static readonly WindowsRenderFacts Unknown = new(
        RenderAcceleration.Unknown,
        "unknown");
}
