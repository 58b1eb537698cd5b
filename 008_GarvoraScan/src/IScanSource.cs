using Garvora.Scan.Classify;

namespace Garvora.Scan;

/// <summary>
/// The attachment seam: any arriving scan becomes one <see cref="ScanEvent"/> push-delivered to a
/// page sink. The module defines the seam because it imports no app and no IoC.
/// <para/>
/// A terminal's camera and its hardware scanner are different sources. Dedup belongs INSIDE each
/// source's own pipeline; cross-source suppression is the app's policy, never this module's.
/// </summary>
public interface IScanSource
{
    /// <summary>Register the page sink.</summary>
    void Start(Action<ScanEvent> sink);

    /// <summary>Unregister the page sink.</summary>
    void Stop();
}
