using System.Net;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;

namespace Garvora.Print.Transport;

/// <summary>One printer found by a scan.</summary>
public sealed record FoundPrinter(string Name, TransportKind Kind, string Address, bool Bonded = false);

/// <summary>
/// Scans and name-checks printers.
/// </summary>
public static partial class PrinterDiscovery
{
    [GeneratedRegex(@"print|xp-|xprinter|zebra|zq\d|zd\d|tsc|gprinter|rongta|rpp|mpt|godex|bixolon|spp-r|honeywell|citizen|sunmi|phomemo|label", RegexOptions.IgnoreCase)]
    private static partial Regex PrinterName();

    /// <summary>Substring match, case-insensitive — "rpp" pairs with rpp50/rpp320 for free.</summary>
    public static bool LooksLikePrinter(string name) => PrinterName().IsMatch(name);

    /// <summary>
    /// The local /24 prefix (e.g. "192.168.1."), from the first up IPv4 interface, preferring
    /// interfaces that carry an IPv4 default gateway. Null when there is none.
    /// </summary>
    public static string? LocalPrefix()
    {
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                         && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .OrderByDescending(n => n.GetIPProperties().GatewayAddresses
                    .Any(g => g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)))
            {
                var ip = nic.GetIPProperties().UnicastAddresses
                    .Select(u => u.Address)
                    .FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                                      && !IPAddress.IsLoopback(a) && !IsLinkLocal(a));
                // Returns on the first usable address, so later interfaces are never inspected.
                if (ip != null) return PrefixOf(ip.ToString());
            }
        }
        // Another interface's property query can die mid-enumeration (cloud VPN, Tailscale);
        // scanning is advisory — a caller that needs the prefix fronts its scan with
        // LocalIpProbe.IsNetworkUpAsync. Any OTHER exception is a bug, and swallowing it here would
        // turn "this box is broken" into a silently empty printer list.
        catch (NetworkInformationException) { }
        return null;
    }

    /// <summary>First three octets + dot: "192.168.1.42" → "192.168.1.".</summary>
    public static string PrefixOf(string ipv4) => ipv4[..(ipv4.LastIndexOf('.') + 1)];

    private static bool IsLinkLocal(IPAddress a)
    {
        var b = a.GetAddressBytes();
        // 169.254.x.x is the self-assigned range and would give a prefix with no reachable
        // printers.
        return b[0] == 169 && b[1] == 254;
    }

    /// <summary>
    /// Finds printers on prefix+1..254 (255 omitted — broadcast). Bounded: at most
    /// <paramref name="parallel"/> connects in flight, each capped at <paramref name="timeoutMs"/>.
    /// Narrow with <paramref name="hosts"/> for the web order-page scenario.
    /// </summary>
    public static async Task<IReadOnlyList<FoundPrinter>> ScanNetworkAsync(
        string prefix, int port = 9100, int timeoutMs = 300, int parallel = 48,
        IEnumerable<int>? hosts = null, CancellationToken ct = default)
    {
        using var gate = new SemaphoreSlim(parallel);
        // ToList starts every probe now; without it WhenAll would enumerate the lazy query and the
        // semaphore would be the only bound on started tasks.
        var probes = (hosts ?? Enumerable.Range(1, 254)).Select(async n =>
        {
            // Waits before starting the connect, so at most parallel probes are in flight;
            // cancellation while waiting throws out of WhenAll rather than returning a partial
            // list.
            await gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                var ip = prefix + n;
                // Only a probe result of true counts; false or null both mean no printer at that
                // host.
                return await TcpTransport.ProbeAsync(ip, port, timeoutMs, ct).ConfigureAwait(false) is true
                    ? new FoundPrinter(ip, TransportKind.Tcp, $"{ip}:{port}")
                    : null;
            }
            finally { gate.Release(); }
        }).ToList();

        return (await Task.WhenAll(probes).ConfigureAwait(false)).Where(f => f != null).Select(f => f!).ToList();
    }
}
