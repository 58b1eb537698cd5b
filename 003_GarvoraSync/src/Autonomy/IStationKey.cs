namespace Garvora.Sync.Autonomy;

/// <summary>
/// The ES256 station/device key.
/// </summary>
public interface IStationKey
{
    /// <summary>Public half of the key.</summary>
    EcJwk Jwk { get; }
    /// <summary>
    /// Level and the signing output format are defined by the implementation.
    /// </summary>
    string Level { get; }
    byte[] SignEs256(byte[] data);
}

public interface IStationKeyStore
{
    IStationKey Open(string name);
    IStationKey Create(string name);
    void Delete(string name);
}
