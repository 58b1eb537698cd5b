using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Garvora.Sync;

/// <summary>
/// Classifies the active physical uplink (Wi-Fi, Ethernet or cellular) from the interfaces
/// that are up, not loopback, not virtual, and hold a usable (non-loopback, non-APIPA) IPv4
/// address.
/// </summary>
public static class LanNetworkTransport {
    public const string Wifi = "wifi";
    public const string Ethernet = "ethernet";
    public const string Cellular = "cellular";
    public const string None = "none";
    public const string Unknown = "unknown";

    /// <summary>
    /// Returns exactly one of <see cref="Wifi"/> / <see cref="Ethernet"/> / <see cref="Cellular"/>
    /// / <see cref="None"/> / <see cref="Unknown"/>. <see cref="Unknown"/> is returned when the
    /// network interfaces cannot be queried.
    /// </summary>
    public static string DetectCurrent() {
        try {
            // All interfaces are scanned first, so the priority below never depends on enumeration
            // order.
            bool sawWifi = false, sawEthernet = false, sawCellular = false;
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces()) {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                if (MdnsLanDiscovery.IsVirtualInterface(nic.Name, nic.Description, nic.NetworkInterfaceType)) continue;

                IPInterfaceProperties ip = nic.GetIPProperties();
                // Only a routable IPv4 address counts. An interface with just IPv6 or a
                // 169.254.x.x address is treated as not connected.
                bool up = ip.UnicastAddresses.Any(u =>
                    u.Address.AddressFamily == AddressFamily.InterNetwork
                    && !IPAddress.IsLoopback(u.Address)
                    && !MdnsLanDiscovery.IsApipaIpv4(u.Address));
                if (!up) continue;

                // Interface types not listed here are ignored. If nothing matches, the result is
                // None.
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211) sawWifi = true;
                else if (nic.NetworkInterfaceType is NetworkInterfaceType.Ethernet
                    or NetworkInterfaceType.FastEthernetT or NetworkInterfaceType.GigabitEthernet) sawEthernet = true;
                else if (nic.NetworkInterfaceType is NetworkInterfaceType.Ppp or NetworkInterfaceType.Wwanpp or NetworkInterfaceType.Wwanpp2) sawCellular = true;
            }
            // Priority order: Ethernet > Wi-Fi > Cellular.
            if (sawEthernet) return Ethernet;
            if (sawWifi) return Wifi;
            if (sawCellular) return Cellular;
            return None;
        } catch (NetworkInformationException) {
            // Unknown keeps a failed query distinct from None. Other exception types propagate to
            // the caller.
            return Unknown;
        }
    }
}
