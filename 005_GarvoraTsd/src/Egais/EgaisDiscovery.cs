using Garvora.Print.Bridge;
using Garvora.Print.Transport;

namespace Garvora.Tsd.Egais;

/// <summary>Finds EGAIS bridges on the local /24 and reads the certificate they present.</summary>
public static class EgaisDiscovery
{
    /// <summary>A bridge that answered TLS on the pairing port, with its certificate fingerprint.</summary>
    public sealed record Candidate(string Host, int Port, string Fingerprint);

    /// <summary>Hosts of the local /24 with the bridge port open and serving TLS.</summary>
    public static async Task<IReadOnlyList<Candidate>> ScanAsync(int port = EgaisPairing.DefaultPort)
    {
        if (PrinterDiscovery.LocalPrefix() is not { } prefix) return [];
        var open = await PrinterDiscovery.ScanNetworkAsync(prefix, port).ConfigureAwait(false);
        var found = await Task.WhenAll(open.Select(async f =>
            await ProbeFingerprintAsync(f.Name, port).ConfigureAwait(false) is { } fp
                ? new Candidate(f.Name, port, fp)
                : null)).ConfigureAwait(false);
        return found.OfType<Candidate>().ToList();
    }

    /// <summary>The fingerprint of the certificate the host presents; null when it serves no TLS.</summary>
    public static async Task<string?> ProbeFingerprintAsync(string host, int port)
        => await LanTls.ProbeAsync(host, port).ConfigureAwait(false) is LanProbe.Tls tls ? tls.Fingerprint : null;
}
