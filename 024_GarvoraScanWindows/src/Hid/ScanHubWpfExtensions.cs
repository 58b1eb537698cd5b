using System.Windows;
using Garvora.Scan.Hid;

namespace Garvora.Scan.Windows.Hid;

/// <summary>WPF-Anfügung am <see cref="ScanHub"/>.</summary>
public static class ScanHubWpfExtensions
{
    /// <summary>Hängt den HID-Empfänger am Fenster (bzw. dessen Wurzel).</summary>
    public static WpfHidScanReceiver AttachHid(this ScanHub hub, UIElement window, HidScanConfig? config = null)
    {
        // DeviceId is copied once here; later changes on the hub do not reach this receiver.
        var receiver = new WpfHidScanReceiver(window, config) { DeviceId = hub.DeviceId };
        hub.Attach(receiver);
        return receiver;
    }
}
