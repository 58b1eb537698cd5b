namespace Garvora.Core.Canon;

/// <summary>
/// Result of one physical terminal's location canonicalization attempt.
/// <c>Applied</c> after a successful renderer-confirmed paint of the
/// canonical station; <c>Forbidden</c> terminates the whole session
/// (access lost); <c>Failed</c> leaves the renderer in a known fallback
/// and waits for a newer snapshot or resume.
/// </summary>
public enum LocationCanonOutcome
{
    /// <summary>
    /// Applied is reported only after the renderer confirms the paint, not on request.
    /// </summary>
    Applied,
    Forbidden,
    Failed,
}
