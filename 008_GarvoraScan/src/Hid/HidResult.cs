using Garvora.Scan.Classify;

namespace Garvora.Scan.Hid;

/// <summary>
/// Outcome of feeding one key to the scan detector: the key was consumed into a pending
/// surge, passed through untouched, or completed a scan.
/// </summary>
public sealed record HidResult
{
    /// <summary>
    /// The two payload-free outcomes are shared singletons; only Scanned allocates, carrying the
    /// finished scan.
    /// </summary>
    public static readonly HidResult Consumed = new(HidKind.Consumed, null);
    public static readonly HidResult PassThrough = new(HidKind.PassThrough, null);

    private readonly HidKind kind;
    private readonly HidScan? scan;

    private HidResult(HidKind kind, HidScan? scan)
    {
        this.kind = kind;
        this.scan = scan;
    }

    public HidKind Kind => kind;
    public HidScan? Scan => scan;

    /// <summary>
    /// Only this factory yields Kind Scan, so Scan is non-null exactly when Kind is Scan.
    /// </summary>
    public static HidResult Scanned(HidScan scan) => new(HidKind.Scan, scan);
}
