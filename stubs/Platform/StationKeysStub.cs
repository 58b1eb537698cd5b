// Stand-in for Windows' key store behind IStationKeyStore (on Windows: CngStationKeys in 003, CNG with the TPM
// preferred), which can't be had here: software P-256 keys kept in memory, at the "software" level, signing ES256.
using System.Security.Cryptography;
using Garvora.Sync.Autonomy;

namespace Garvora.Platform.Stub;

public sealed class MemoryStationKeys : IStationKeyStore
{
    private readonly Dictionary<string, IStationKey> _keys = new(StringComparer.Ordinal);

    public IStationKey Open(string name) => _keys.GetValueOrDefault(name)!;
    public IStationKey Create(string name) => _keys[name] = new Key(ECDsa.Create(ECCurve.NamedCurves.nistP256));
    public void Delete(string name) => _keys.Remove(name);

    private sealed class Key(ECDsa ec) : IStationKey
    {
        public EcJwk Jwk { get; } = EcJwk.Of(ec.ExportParameters(false).Q);
        public string Level => "software";
        public byte[] SignEs256(byte[] data) =>
            ec.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    }
}
