using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Garvora.Device.Bridge;

/// <summary>
/// The phone keeps the bridge cert's SHA-256. What reaches this client is only the
/// *certificate*, so the check is a callback — we compare what was presented with what
/// was pinned.
/// </summary>
public static class LanTls
{
    /// <summary>
    /// Hashes the DER bytes of the certificate as presented, so two certificates with the same
    /// subject and key but different encodings still give different prints.
    /// </summary>
    public static string FingerprintOf(X509Certificate cert) => Sha256Hex(cert.GetRawCertData());

    /// <summary>
    /// Hex.ToHexString emits uppercase; all comparisons below uppercase the other side to match, so
    /// a 32-byte hash becomes 64 uppercase hex characters.
    /// </summary>
    public static string Sha256Hex(byte[] der) => Convert.ToHexString(SHA256.HashData(der));

    /// <summary>The way we read a fingerprint aloud and match it by hand.</summary>
    public static string ShortFingerprint(string fp)
    {
        var s = fp.ToUpperInvariant();
        // Only the first 16 characters are shown, as four groups of four, e.g. "ABCD EF01 2345
        // 6789"; anything shorter is returned whole.
        return s.Length >= 16 ? $"{s[..4]} {s[4..8]} {s[8..12]} {s[12..16]}" : s;
    }

    /// <summary>A validator that accepts exactly the cert whose fingerprint was pinned —
    /// and reports a difference rather than swallowing it, so the phone can say the bridge
    /// has a new identity instead of "unreachable".</summary>
    public static RemoteCertificateValidationCallback PinnedValidator(string fingerprint, LanCertWatch? watch = null)
    {
        // Uppercased once here because the presented print from FingerprintOf is already uppercase
        // and the comparison below is ordinal.
        var want = fingerprint.ToUpperInvariant();
        return (_, cert, _, _) =>
        {
            if (cert is null) return false;
            var got = FingerprintOf(cert);
            if (got == want) return true;
            (watch ?? LanCertWatch.Default).Report(want, got);
            // Throwing from the callback rather than returning false carries both prints out
            // through the handshake's exception chain, where CertChangeIn can find them.
            throw new LanCertChangedException(pinned: want, presented: got);
        };
    }

    /// <summary>The cert validator's rejection of a different identity, when that is what
    /// the failure was — the one instance we can act on without guessing.</summary>
    public static LanCertChangedException? CertChangeIn(Exception e)
    {
        var n = 0;
        // The depth cap of 12 bounds the walk along InnerException; aggregate branches are
        // searched recursively, each with its own cap.
        for (Exception? x = e; x != null && n++ < 12; x = x.InnerException)
        {
            if (x is LanCertChangedException c) return c;
            if (x is AggregateException ae)
                foreach (var inner in ae.InnerExceptions)
                    if (CertChangeIn(inner) is { } found) return found;
        }
        return null;
    }

    /// <summary>One connection answers the whole question, so the pairing sheet can say
    /// which part of it isn't true instead of "unreachable".</summary>
    public static async Task<LanProbe> ProbeAsync(string host, int port, int timeoutMs = 4000, CancellationToken ct = default)
    {
        // One client serves connect and handshake; the plain HTTP check opens its own connection
        // because this one is spent once TLS has been tried on it.
        using var tcp = new TcpClient();
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Connect and handshake each get the full timeout, so together with the HTTP fallback
            // a probe can take up to three times timeoutMs.
            cts.CancelAfter(timeoutMs);
            await tcp.ConnectAsync(host, port, cts.Token).ConfigureAwait(false);
        }
        catch (Exception e) when (e is SocketException or OperationCanceledException or ArgumentException)
        {
            // Only the caller's own cancellation propagates; a timeout from the linked source
            // becomes an ordinary unreachable result.
            if (ct.IsCancellationRequested) throw;
            return new LanProbe.Unreachable(e.Message);
        }

        string? seen = null;
        string detail = "";
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(timeoutMs);
            await using var ssl = new SslStream(tcp.GetStream(), false);
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = host,
                RemoteCertificateValidationCallback = (_, cert, _, _) =>
                {
                    // Recorded before returning true, so a print is known even when the handshake
                    // later fails for another reason.
                    if (cert != null) seen = FingerprintOf(cert);
                    return true; // we are measuring, not deciding
                },
            }, cts.Token).ConfigureAwait(false);
        }
        catch (Exception e) when (e is AuthenticationException or IOException or OperationCanceledException or SocketException)
        {
            if (ct.IsCancellationRequested) throw;
            detail = e.Message;
        }

        // Any captured certificate counts as TLS, regardless of whether the handshake finished.
        if (seen is not null) return new LanProbe.Tls(seen);
        return await SpeaksPlainHttpAsync(host, port, timeoutMs, ct).ConfigureAwait(false)
            ? LanProbe.PlainHttpOnly.Instance
            : new LanProbe.NoSecure(detail);
    }

    /// <summary>Just the certificate — for callers that need nothing else.</summary>
    public static async Task<string?> ProbeFingerprintAsync(string host, int port, int timeoutMs = 4000, CancellationToken ct = default)
        => (await ProbeAsync(host, port, timeoutMs, ct).ConfigureAwait(false)) is LanProbe.Tls { Fingerprint: var fp } ? fp : null;

    /// <summary>Whether a host that refused TLS is plausibly a PC — sending it a request
    /// is the only way to distinguish a bridge predating HTTPS from an unrelated port.</summary>
    private static async Task<bool> SpeaksPlainHttpAsync(string host, int port, int timeoutMs, CancellationToken ct)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(timeoutMs);
            using var tcp = new TcpClient();
            await tcp.ConnectAsync(host, port, cts.Token).ConfigureAwait(false);
            var s = tcp.GetStream();
            await s.WriteAsync(Encoding.ASCII.GetBytes($"GET / HTTP/1.0\r\nHost: {host}\r\n\r\n"), cts.Token).ConfigureAwait(false);
            var buf = new byte[5];
            var n = 0;
            while (n < 5)
            {
                var r = await s.ReadAsync(buf.AsMemory(n, 5 - n), cts.Token).ConfigureAwait(false);
                if (r <= 0) break;
                n += r;
            }
            // Only a reply whose first five bytes are exactly "HTTP/" counts; a shorter reply or
            // closed stream is false.
            return n == 5 && Encoding.ASCII.GetString(buf) == "HTTP/";
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return false;
        }
    }
}

/// <summary>What a host told us about itself without being asked.</summary>
public abstract record LanProbe
{
    /// <summary>
    /// The private constructor limits the cases to the nested records below, so switches over
    /// LanProbe see a closed set.
    /// </summary>
    private LanProbe() { }

    /// <summary>The port completed a TLS handshake and presented this certificate.</summary>
    public sealed record Tls(string Fingerprint) : LanProbe;

    /// <summary>The port answered a request over plain HTTP — the bridge before HTTPS moved
    /// in.</summary>
    public sealed record PlainHttpOnly : LanProbe
    {
        /// <summary>
        /// Has no fields, so one shared instance stands for every result of this kind.
        /// </summary>
        public static PlainHttpOnly Instance { get; } = new();
    }

    /// <summary>Nothing identifiable on the port. Carries what the handshake said, because
    /// "not a certificate" and "took too long" point at fixes that have nothing in common.</summary>
    public sealed record NoSecure(string Detail) : LanProbe;

    /// <summary>The connection itself failed.</summary>
    public sealed record Unreachable(string Detail) : LanProbe;
}

/// <summary>
/// The narrow case — the certificate *was* presented, and is not the pinned one — as
/// distinct from a failure to complete the handshake at all. Everything else stays
/// "unreachable": we do not infer an attack from a mere connection error. The two values
/// are what the phone would need to show a side-by-side.
/// </summary>
public sealed class LanCertChangedException : AuthenticationException
{
    public LanCertChangedException(string pinned, string presented)
        : base("bridge certificate changed — compare the new code with the bridge PC and pair again")
    {
        Pinned = pinned;
        Presented = presented;
    }
    public string Pinned { get; }
    public string Presented { get; }
}
