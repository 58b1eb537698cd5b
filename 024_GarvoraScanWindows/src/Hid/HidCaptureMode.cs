namespace Garvora.Scan.Windows.Hid;

/// <summary>
/// How an attached HID barcode scanner should be captured.
/// </summary>
public enum HidCaptureMode
{
    /// <summary>Built-in default policy.</summary>
    Auto,

    /// <summary>Prefer raw HID capture.</summary>
    Always,

    /// <summary>Never open the scanner as raw HID (keyboard loopback only).</summary>
    Never,
}
