/*
 * Carries one normalized scan with optional device, route and keystroke-timing metadata, and
 * classifies its raw text and symbology through ScanClassifier.
 */
using Garvora.Scan.Classify;

namespace Garvora.Scan;

/// <summary>One normalized scan from any source.</summary>
public sealed record ScanEvent(
    string Raw,
    ScanSymbology? Symbology,
    ScanSource Source,
    long At)
{
    public string? DeviceId { get; init; }
    public string? Via { get; init; }
    public HidTiming? HidTiming { get; init; }
    public int FrameCount { get; init; } = 1;

    public ScanClass Classify(ScanClassifyOptions? opts = null)
    {
        var o = opts ?? ScanClassifyOptions.Default;
        // A Source set in the options wins; only a null one takes this event's Source.
        return ScanClassifier.Classify(Raw, Symbology, o with { Source = o.Source ?? Source });
    }

    public static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
}
