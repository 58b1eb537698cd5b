using System.Globalization;
using System.Net;

namespace Garvora.Sync;

/// <summary>What one bridge search did: the bridge found, the addresses to remember, and whether and why the subnet was scanned.</summary>
public sealed record BridgeSearchOutcome(
    string? Found,
    IReadOnlyList<string> CacheWrites,
    bool ScanPerformed,
    string? ScanRange,
    string? ScanReason,
    IReadOnlyList<BridgeSearchStep> Steps);

/// <summary>
/// One bridge search over one adapter: the remembered addresses first, then mDNS claims whose tag
/// matches, then the registry, and only when no bridge is known a scan of the adapter's subnet,
/// at most once a cooldown per network.
/// </summary>
public static class BridgeSearch
{
    /// <summary>The widest subnet that is scanned (/22, 1022 hosts).</summary>
    public const int MinScanPrefix = 22;

    /// <summary>Why the adapter is not searched, or null when it is.</summary>
    public static string? Ineligible(LanNetIface iface) => iface.Kind switch
    {
        LanNetIface.Mobile => "mobile",
        LanNetIface.Vpn => "vpn",
        _ => null,
    };

    /// <summary>The adapter's network as "a.b.c.d/p" and its host addresses, or null when it is too wide or unreadable.</summary>
    public static (string, IReadOnlyList<string>)? ScanRange(LanNetIface iface)
    {
        if (!IPAddress.TryParse(iface.Addr, out var ip) || ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) return null;
        if (iface.Prefix < MinScanPrefix || iface.Prefix > 30) return null;
        var b = ip.GetAddressBytes();
        uint addr = (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]);
        uint mask = uint.MaxValue << (32 - iface.Prefix);
        uint net = addr & mask;
        uint broadcast = net | ~mask;
        var hosts = new List<string>();
        for (uint h = net + 1; h < broadcast; h++)
            if (h != addr) hosts.Add(Text(h));
        return (Text(net) + "/" + iface.Prefix.ToString(CultureInfo.InvariantCulture), hosts);

        static string Text(uint v) => $"{v >> 24}.{(v >> 16) & 255}.{(v >> 8) & 255}.{v & 255}";
    }

    public static string HostOf(string addr)
    {
        int colon = addr.LastIndexOf(':');
        return colon < 0 ? addr : addr[..colon];
    }

    /// <summary>The address's port, or 0 when it names none.</summary>
    public static int PortOf(string addr)
    {
        int colon = addr.LastIndexOf(':');
        return colon >= 0 && int.TryParse(addr.AsSpan(colon + 1), NumberStyles.None, CultureInfo.InvariantCulture, out var p) ? p : 0;
    }

    public static async Task<BridgeSearchOutcome> RunAsync(BridgeSearchInput input,
        Func<string, CancellationToken, Task<BridgeProbeResult>> probe, CancellationToken ct,
        int port, int maxParallel, long scanCooldownMs)
    {
        var steps = new List<BridgeSearchStep>();
        var tried = new HashSet<string>(StringComparer.Ordinal);

        async Task<string?> TryEach(string step, IEnumerable<string> addrs)
        {
            foreach (var addr in addrs)
            {
                if (!tried.Add(addr)) continue;
                ct.ThrowIfCancellationRequested();
                var res = await probe(addr, ct).ConfigureAwait(false);
                steps.Add(new BridgeSearchStep(step, addr, res));
                if (res == BridgeProbeResult.Bridge) return addr;
            }
            return null;
        }

        var found = await TryEach("sticky", input.Sticky).ConfigureAwait(false)
            ?? await TryEach("mdns", input.Mdns.Where(h => h.Bridge && h.TagMatch).Select(h => h.Addr)).ConfigureAwait(false)
            ?? await TryEach("registry", input.Registry).ConfigureAwait(false);
        if (found != null)
            return new BridgeSearchOutcome(found, [found], false, null, "found", steps);

        string? reason = input.Iface is null ? "no_iface"
            : Ineligible(input.Iface) is { } why ? why
            : input.Known ? "known_bridge"
            : input.LastScanAtMs is { } last && input.NowMs - last < scanCooldownMs ? "cooldown"
            : null;
        var range = reason == null ? ScanRange(input.Iface!) : null;
        if (reason == null && range == null) reason = "range_too_wide";
        if (reason != null)
            return new BridgeSearchOutcome(null, [], false, null, reason, steps);

        var (rangeText, hosts) = range!.Value;
        var hits = new List<(string Addr, BridgeProbeResult Result)>();
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            await Parallel.ForEachAsync(hosts, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, maxParallel), CancellationToken = stop.Token },
            async (host, c) =>
            {
                var addr = host + ":" + port.ToString(CultureInfo.InvariantCulture);
                BridgeProbeResult res;
                try { res = await probe(addr, c).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
                if (res != BridgeProbeResult.Bridge) return;
                lock (hits) hits.Add((addr, res));
                stop.Cancel();
            }).ConfigureAwait(false);
        }
        // The first hit stops the other probes.
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
        found = hits.Count > 0 ? hits[0].Addr : null;
        steps.Add(new BridgeSearchStep("scan", rangeText, found != null ? BridgeProbeResult.Bridge : null,
            rangeText, port, hosts.Count, hits));
        return new BridgeSearchOutcome(found, found != null ? [found] : [], true, rangeText, null, steps);
    }
}
