/*
 * Holds foreground, suspension and resume-time state as an immutable value with field-by-field
 * equality.
 */
namespace Garvora.Platform.Resources;

/// <summary>Raw lifecycle state.</summary>
public readonly record struct WindowsLifecycle(
    bool Foreground,
    bool Suspended,
    long? ResumedAtElapsedMs)
{
    /// <summary>
    /// Default state, with no resume time set.
    /// </summary>
    public static readonly WindowsLifecycle Active = new(
        Foreground: true,
        Suspended: false,
        ResumedAtElapsedMs: null);
}
