namespace Garvora.Sync.Autonomy;

/// <summary>Device and per-person delegation keys of the POS.</summary>
public interface IPosKeyring
{
    /// <summary>
    /// The OrCreate variants create the key when it is absent; the plain getters do not.
    /// </summary>
    IStationKey DeviceKey();
    IStationKey DeviceKeyOrCreate();
    IStationKey DelegationKey(string personKey);
    IStationKey DelegationKeyOrCreate(string personKey);
    void DeleteDeviceKey();
}
