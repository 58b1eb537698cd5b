using System.Security.Cryptography;

namespace Garvora.Sync.Autonomy;

/// <summary>
/// An on-device ECDSA P-256 key in CNG, TPM provider first, ordinary software key as the fallback.
/// The private half never leaves the provider; only the public point is exported, as a JWK.
/// The key is created as a non-exportable signing key and signs over SHA-256.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class CngStationKey : IStationKey
{
    public const string TpmProvider = "Microsoft Platform Crypto Provider";
    public const string SoftwareProvider = "Microsoft Software Key Storage Provider";

    private readonly CngKey _key;
    private readonly ECDsaCng _ec;

    private CngStationKey(CngKey key, string level)
    {
        _key = key;
        _ec = new ECDsaCng(key);
        Level = level;
        // Only the public point Q is exported; the private half is never requested.
        Jwk = EcJwk.Of(_ec.ExportParameters(false).Q);
    }

    public EcJwk Jwk { get; }

    public string Level { get; }

    public string Name => _key.KeyName ?? "";

    public byte[] SignEs256(byte[] data) =>
        _ec.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

    public void Dispose()
    {
        // The ECDsa wrapper is disposed before the CngKey it was built on.
        _ec.Dispose();
        _key.Dispose();
    }

    /// <summary>
    /// Open an existing persisted key, TPM provider first (an unreachable provider throws
    /// <see cref="CryptographicException"/> and the next is tried), or null when nothing by this
    /// name exists.
    /// </summary>
    public static CngStationKey Open(string name)
    {
        foreach (var (provider, level) in Providers())
        {
            try
            {
                // The existence check comes first so a key missing from the TPM moves on to the
                // software provider instead of surfacing as an open failure.
                if (!CngKey.Exists(name, new CngProvider(provider))) continue;
                var k = CngKey.Open(name, new CngProvider(provider));
                try
                {
                    return new CngStationKey(k, level);
                }
                catch (ArgumentException) // the key by this name is not an ECDsa key
                {
                    // The open handle is released before trying the next provider, since no
                    // wrapper took ownership of it.
                    k.Dispose();
                }
            }
            catch (CryptographicException) // a missing provider or a refused open: try the next
            {
            }
        }

        return null!;
    }

    public static CngStationKey Create(string name)
    {
        // Any existing key by this name is removed in every provider first, so a later Open cannot
        // find a stale key in the TPM that shadows a new software key.
        Delete(name);
        CryptographicException last = null;
        foreach (var (provider, level) in Providers())
        {
            try
            {
                var parameters = new CngKeyCreationParameters
                {
                    Provider = new CngProvider(provider),
                    ExportPolicy = CngExportPolicies.None, // the private half never leaves the provider
                    KeyUsage = CngKeyUsages.Signing,
                    KeyCreationOptions = CngKeyCreationOptions.None
                };
                var k = CngKey.Create(CngAlgorithm.ECDsaP256, name, parameters);
                return new CngStationKey(k, level);
            }
            catch (CryptographicException e) // TPM not ready, no provider: record, try the next
            {
                // Keeps only the latest failure, so the error thrown is the software provider's
                // when both fail.
                last = e;
            }
        }

        // Reached only when every provider failed; the last provider's error is rethrown.
        throw last ?? new CryptographicException("no CNG provider for the station key");
    }

    public static void Delete(string name)
    {
        foreach (var (provider, _) in Providers())
        {
            try
            {
                if (!CngKey.Exists(name, new CngProvider(provider))) continue;
                using var k = CngKey.Open(name, new CngProvider(provider));
                k.Delete();
            }
            catch (CryptographicException)
            {
            }
        }
    }

    private static IEnumerable<(string Provider, string Level)> Providers()
    {
        // Order matters: Open and Create take the first provider that works, so TPM is preferred
        // and Level reports which one held the key.
        yield return (TpmProvider, "tpm");
        yield return (SoftwareProvider, "software");
    }
}

/// <summary>The CNG-backed key store.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class CngStationKeys : IStationKeyStore
{
    public IStationKey Open(string name) => CngStationKey.Open(name);

    public IStationKey Create(string name) => CngStationKey.Create(name);

    public void Delete(string name) => CngStationKey.Delete(name);
}
