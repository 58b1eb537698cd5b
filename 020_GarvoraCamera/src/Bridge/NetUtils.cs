using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Garvora.Camera.Bridge;

// ----------------------------------------------------------------------
// Address selection. Registration URLs are kept IPv4.
// ----------------------------------------------------------------------
public static class NetUtils
{
    // The local LAN IPv4 to advertise toward the bridge: the address of the
    // interface the OS itself would use to reach [bridgeHost] — a UDP
    // connect() without send consults the routing table, so this follows the
    // actual path. Falls back to the any-interface scan if the route query
    // fails.
    public static string? LanIpv4Toward(string? bridgeHost)
    {
        try
        {
            using var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Port 9 is only a target for the route lookup. A null or unresolvable host throws and
            // falls back to the scan.
            s.Connect(bridgeHost, 9);   // discard port; UDP connect sends nothing
            // A loopback, any-address or link-local result falls back to the scan too.
            if (s.LocalEndPoint is IPEndPoint ip && Usable(ip.Address)) return ip.Address.ToString();
        }
        catch (SocketException) { }
        catch (ArgumentException) { }
        return AnyLanIpv4();
    }

    // The first usable IPv4 of any interface that is up and not loopback;
    // null when there is none or the OS will not answer.
    public static string? AnyLanIpv4()
    {
        try
        {
            foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (networkInterface.OperationalStatus != OperationalStatus.Up) continue;
                if (networkInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                foreach (var a in networkInterface.GetIPProperties().UnicastAddresses)
                    if (a.Address.AddressFamily == AddressFamily.InterNetwork && Usable(a.Address))
                        return a.Address.ToString();
            }
        }
        catch (NetworkInformationException) { }
        return null;
    }

    private static bool Usable(IPAddress a)
    {
        if (IPAddress.IsLoopback(a) || a.Equals(IPAddress.Any)) return false;
        // 169.254/16: link-local, no real address yet.
        var b = a.GetAddressBytes();
        // Only 169.254 is rejected; 169.x with another second byte passes.
        return b[0] != 169 || b[1] != 254;
    }
}
