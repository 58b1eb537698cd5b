using Garvora.Scan;
using Garvora.Scan.Classify;

namespace Garvora.Pos.Scan;

/// <summary>Код из события сканера или ручного ввода после классификации.</summary>
public static class PosScanInput
{
    public static string CodeOf(ScanEvent e, ScanClassifyOptions? opts = null)
        => e.Classify(opts).Code;

    /// <summary>
    /// Typed input goes through the same classifier as scanner events, with the current time and no
    /// options.
    /// </summary>
    public static string CodeOfManual(string typed)
        => CodeOf(new ScanEvent(typed, null, ScanSource.Manual, ScanEvent.NowMs()), null);
}
