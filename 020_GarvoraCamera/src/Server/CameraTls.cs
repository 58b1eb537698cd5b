using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Garvora.Core.Platform;
using Garvora.Device.Bridge;

namespace Garvora.Camera.Server;

/// <summary>
/// The one identity this camera uses no matter which port it listens on. It is kept in the secret
/// store, so the PIN the user enters once still names the same certificate after days or months off.
/// </summary>
public static class CameraTls
{
    const string SecretName = "camera-tls";

    // Any length across the board would do, since the pin is the fingerprint and nothing trusts the
    // dates, but ten years keeps the cert from quietly expiring if someone reads it far from the app.
    const int ValidDays = 3650;

    /// <summary>
    /// The camera's identity, made the first time anything asks and reused after that. A certificate
    /// that will not read back, has no key, or has run out is replaced rather than fatal.
    /// </summary>
    public static Identity LoadOrCreate(ISecretStore store, DateTimeOffset? now = null,
        Action<string>? log = null)
    {
        // Passing a fixed time makes the whole load-or-create path repeatable, so a test can age a
        // stored certificate past its end date.
        var at = now ?? DateTimeOffset.UtcNow;
        var stored = Load(store.Read(SecretName), at, log);
        if (stored is not null)
            return stored;

        // Only reached when nothing usable was stored; an unreadable or expired entry is
        // overwritten by the write below.
        var created = Generate(at);
        try
        {
            // PFX, not DER: the stored value has to keep its private key, and a .NET process reads
            // it back after a restart without anyone handing it the key as well.
            var pfx = created.Export(X509ContentType.Pfx);
            store.Write(SecretName, Convert.ToBase64String(pfx));

            // Read the key back through the same loader rather than reusing the in-memory pair, so
            // what runs this run is byte for byte what the next run will find.
            var identity = new Identity(Import(pfx));
            log?.Invoke("camera TLS: new certificate " + LanTls.ShortFingerprint(identity.Fingerprint));
            return identity;
        }
        finally
        {
            // Only the generated pair is disposed here; the returned identity holds its own
            // certificate imported from the PFX bytes.
            created.Dispose();
        }
    }

    static Identity? Load(string? b64, DateTimeOffset now, Action<string>? log)
    {
        if (string.IsNullOrWhiteSpace(b64))
            return null;

        try
        {
            var cert = Import(Convert.FromBase64String(b64));
            // Both bounds are inclusive and compared in UTC, so a certificate is still used on the
            // exact instant it expires.
            if (cert.HasPrivateKey && now >= cert.NotBefore.ToUniversalTime()
                && now <= cert.NotAfter.ToUniversalTime())
                return new Identity(cert);

            // A rejected certificate is disposed here because no identity will own it.
            cert.Dispose();
            log?.Invoke("camera TLS: stored certificate unusable, making a new one");
            return null;
        }
        // The stored value is not valid base64 or not a readable PFX: there is no identity to
        // reuse and one will be made.
        catch (Exception impossible) when (impossible is CryptographicException
            or FormatException)
        {
            log?.Invoke("camera TLS: stored certificate unreadable, making a new one");
            return null;
        }
    }

    static X509Certificate2 Import(byte[] pfx) =>
        X509CertificateLoader.LoadPkcs12(pfx, password: null,
            // On Windows the key goes to the current user's key store; elsewhere the loader's
            // default applies.
            keyStorageFlags: OperatingSystem.IsWindows()
                ? X509KeyStorageFlags.UserKeySet
                : X509KeyStorageFlags.DefaultKeySet);

    internal static X509Certificate2 Generate(DateTimeOffset now)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        // The name carries no meaning: trust here is the fingerprint.
        var request = new CertificateRequest("CN=Garvora Camera", key, HashAlgorithmName.SHA256);

        // Sixteen random bytes give a 128-bit serial, so two certificates made on one machine do
        // not share a serial.
        var serial = RandomNumberGenerator.GetBytes(16);

        // A positive integer, so there is no leading-zero ambiguity in how it is encoded.
        serial[0] &= 0x7F;
        // If masking the top bit leaves a zero first byte, it is set to one so the serial keeps
        // its full sixteen bytes.
        if (serial[0] == 0)
            serial[0] = 0x01;

        // Backdating by a day lets a peer whose clock runs slightly behind still see the
        // certificate as started.
        using var signed = request.Create(request.SubjectName,
            X509SignatureGenerator.CreateForECDsa(key),
            now.AddDays(-1), now.AddDays(ValidDays), serial);

        // The copy carries the key; the original and the key object are disposed when this method
        // returns.
        return signed.CopyWithPrivateKey(key);
    }

    /// <summary>A certificate with the pin that stands in front of it.</summary>
    public sealed class Identity : IDisposable
    {
        public Identity(X509Certificate2 certificate)
        {
            Certificate = certificate;
            // The fingerprint is computed once here, and it stays valid as long as the same
            // certificate is held.
            Fingerprint = LanTls.FingerprintOf(certificate);
        }

        public X509Certificate2 Certificate { get; }
        public string Fingerprint { get; }

        public void Dispose() => Certificate.Dispose();
    }
}
