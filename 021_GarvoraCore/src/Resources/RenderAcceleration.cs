namespace Garvora.Core.Resources;

/// <summary>
/// Whether the platform webview has a working hardware pipeline. A webview falling back to
/// software rendering can dominate a constrained host's CPU budget, so a confirmed fallback
/// forces the lean budget up front.
/// </summary>
public enum RenderAcceleration
{
    /// <summary>
    /// Unknown is not a confirmed fallback; only Software forces lean.
    /// </summary>
    Unknown,
    Hardware,
    Software
}
