namespace Garvora.Print.Bridge;

/// <summary>
/// The authenticity material bound into the Pair confirm and bearing the
/// SAME build-scrub rule as LanCertChange: token, nonce and session are
/// request body only (held under system.pair, never embedded in any
/// reachable identifier); host, port, pin and both fingerprints are
/// permitted transport data.
/// </summary>
/// <param name="Host">Pinned IP.</param>
/// <param name="Port">Pairing port.</param>
/// <param name="Pin">The expected PIN.</param>
/// <param name="Fingerprint">Presented SHA-256</param>
public sealed record LanPairPending(string Host, int Port, string Pin,
    string Fingerprint)
{
    /// <summary>Short grouped fingerprint for naked reading.</summary>
    public string ShortFingerprint => LanTls.ShortFingerprint(Fingerprint);
}
