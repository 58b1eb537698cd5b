using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Garvora.Print.Bridge;

/// Certificate fingerprints: SHA-256 of DER, hex, case-insensitive
public static class LanTls
{
    /// Fingerprint of the certificate's raw DER bytes
    public static string FingerprintOf(X509Certificate cert) => Sha256Hex(cert.GetRawCertData());

    /// <summary>
    /// Uppercase hex, 64 characters for a 32-byte digest, so comparisons against it must be
    /// uppercased first.
    /// </summary>
    public static string Sha256Hex(byte[] der) => Convert.ToHexString(SHA256.HashData(der));

    /// Canonical short form of a full fingerprint: 4 chunks of 4 hex digits
    public static string ShortFingerprint(string fp)
    {
        // Uppercased so a lowercase stored fingerprint yields the same short form; inputs under 16
        // characters come back whole.
        var f = fp.ToUpperInvariant();
        // A 64-digit fingerprint "ABCD1234..." becomes "ABCD 1234 ...", covering only its first 16
        // digits.
        return f.Length >= 16 ? $"{f[..4]} {f.Substring(4, 4)} {f.Substring(8, 4)} {f.Substring(12, 4)}" : f;
    }

    /// URL build: IPv6 literal in brackets, https if a fingerprint is present,
    /// http otherwise
    public static string BaseUrl(string host, int port, string? fingerprint)
    {
        // Any colon marks an IPv6 literal; "fe80::1" with port 9100 becomes "[fe80::1]:9100".
        var lit = host.Contains(':', StringComparison.Ordinal) ? $"[{host}]" : host;
        return $"{(fingerprint is not null ? "https" : "http")}://{lit}:{port}";
    }

    /// Client handler. Fingerprint not null: only a certificate with this fingerprint
    /// is accepted. On mismatch the presented fingerprint goes to <paramref name="presented"/>
    /// and to the watch, and the connection is rejected.
    ///
    /// Fingerprint null: plain HTTP endpoint, no certificate options.
    public static SocketsHttpHandler CreateHandler(
        string? fingerprint, TimeSpan connectTimeout, Action<string>? presented = null,
        LanCertWatch? watch = null)
    {
        // No proxy and no redirects, so requests reach only the given host and port; pooled
        // connections are recycled every two minutes.
        SocketsHttpHandler h = new()
        {
            ConnectTimeout = connectTimeout,
            UseProxy = false,
            AllowAutoRedirect = false,
            PooledConnectionLifetime = TimeSpan.FromMinutes(2),
        };

        // With no fingerprint no SslOptions are set, so default certificate validation applies to
        // any https request.
        if (fingerprint is not null)
        {
            // Uppercased to match the uppercase output of FingerprintOf with an ordinal ==.
            var want = fingerprint.ToUpperInvariant();
            h.SslOptions = new SslClientAuthenticationOptions
            {
                RemoteCertificateValidationCallback = (_, cert, _, _) =>
                {
                    // No certificate means no fingerprint to match, so the connection is refused.
                    if (cert is null) return false;
                    var f = FingerprintOf(cert);
                    if (f == want) return true;
                    presented?.Invoke(f);
                    // Report the changed certificate, but never let the connection through
                    (watch ?? LanCertWatch.Default).Report(want, f);
                    return false;
                }
            };
        }
        return h;
    }

    /// Raw TCP connect, then a TLS handshake that only reads the certificate:
    /// certificate seen — Tls; no TLS but the port answers HTTP — PlainHttpOnly;
    /// otherwise NoSecure with the handshake error.
    public static async Task<LanProbe> ProbeAsync(
        string host, int port, int timeoutMs = 4000, CancellationToken ct = default)
    {
        using Socket raw = new(SocketType.Stream, ProtocolType.Tcp);
        try
        {
            using var connCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            connCts.CancelAfter(timeoutMs);
            // The connect gets its own deadline; the caller's token still cancels it.
            await raw.ConnectAsync(host, port, connCts.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException or ArgumentException)
        {
            // A caller cancellation propagates; only a timeout or socket error counts as
            // Unreachable.
            ct.ThrowIfCancellationRequested();
            return new LanProbe.Unreachable(ex.Message);
        }

        string? seen = null;
        var tlsError = "";
        try
        {
            using var tlsCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            tlsCts.CancelAfter(timeoutMs);
            // The socket stays owned by its using declaration, so disposing the TLS stream does
            // not close it twice.
            await using SslStream ssl = new(new NetworkStream(raw, ownsSocket: false), leaveInnerStreamOpen: false);
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = host,
                RemoteCertificateValidationCallback = (_, cert, _, _) =>
                {
                    // Accepting any certificate here is what lets a self-signed or changed bridge
                    // certificate be read and reported.
                    if (cert is not null) seen = FingerprintOf(cert);
                    return true; // probe only reads the fingerprint, nothing is sent over it
                }
            }, tlsCts.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException
            or AuthenticationException or SocketException)
        {
            // Same rule as the connect step: caller cancellation throws, a handshake timeout falls
            // through.
            ct.ThrowIfCancellationRequested();
            tlsError = ex.Message; // not TLS / reset / broken - try plain
        }

        // A seen certificate wins even if the handshake later failed.
        if (seen is not null)
            return new LanProbe.Tls(seen);
        // The plain check opens a fresh connection because the first one may have been consumed by
        // the TLS attempt.
        return await SpeaksPlainHttpAsync(host, port, timeoutMs, ct).ConfigureAwait(false)
            ? LanProbe.PlainHttpOnly.Instance
            : new LanProbe.NoSecure(tlsError);
    }

    /// Over a fresh TCP connection sends an HTTP request and expects the answer
    /// to start with "HTTP/"
    private static async Task<bool> SpeaksPlainHttpAsync(
        string host, int port, int timeoutMs, CancellationToken ct)
    {
        byte[] request = System.Text.Encoding.ASCII.GetBytes(
            "GET / HTTP/1.0\r\nHost: " + host + "\r\n\r\n");
        try
        {
            using Socket s = new(SocketType.Stream, ProtocolType.Tcp);
            using var c = CancellationTokenSource.CreateLinkedTokenSource(ct);
            c.CancelAfter(timeoutMs);
            await s.ConnectAsync(host, port, c.Token).ConfigureAwait(false);
            await s.SendAsync(request.AsMemory(), SocketFlags.None, c.Token).ConfigureAwait(false);
            // Collect 5 bytes (server may answer in multiple pieces)
            var buf = new byte[5];
            int got = 0;
            while (got < 5)
            {
                int n = await s.ReceiveAsync(buf.AsMemory(got, 5 - got), SocketFlags.None, c.Token)
                    .ConfigureAwait(false);
                // Zero bytes means the peer closed before five bytes arrived, which fails the
                // check below.
                if (n <= 0) break;
                got += n;
            }
            // Only a reply beginning with the five bytes "HTTP/" counts as plain HTTP.
            return got == 5 && System.Text.Encoding.ASCII.GetString(buf) == "HTTP/";
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException
            or IOException or ArgumentException)
        {
            return false; // not HTTP either
        }
    }
}
