namespace Garvora.Scan.Windows.Wizard;

/// <summary>The capture method the wizard resolved for the user's scanner.</summary>
public enum ScannerKind
{
    /// <summary>USB/Bluetooth scanner that types into a field (keyboard loopback).</summary>
    Keyboard,

    /// <summary>Decode frames from a webcam.</summary>
    Camera,
}
