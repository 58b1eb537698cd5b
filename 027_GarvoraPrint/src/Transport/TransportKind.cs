namespace Garvora.Print.Transport;

/// Transport kind.
public enum TransportKind
{
    /// TCP/IP.
    Tcp,

    /// Bluetooth Classic, SPP profile.
    BtSpp,

    /// Bluetooth Low Energy, GATT characteristic.
    Ble
}
