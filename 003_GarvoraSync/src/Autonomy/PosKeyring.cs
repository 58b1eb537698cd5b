/*
 * Builds per-installation key names and opens or creates keys through the backing key store. Each
 * opened handle is cached by name, so repeated lookups return the same object. Device and
 * delegation lookups differ only in the name they build. The OrCreate variants create the key in
 * the store when opening yields nothing. Cache and store access run under one lock.
 */
namespace Garvora.Sync.Autonomy;

/// <summary>The station keyring bound to one installation. Device keys and per-person
/// delegation keys live under names that carry that installation's id.
///
/// Open key handles are cached under a lock so the same key is never opened twice.</summary>
public sealed class PosKeyring : IPosKeyring
{
    private IStationKeyStore _store;
    private string _installationId;
    public const string DevicePrefix = "Garvora.Pos.Station.";
    public const string DelegationPrefix = "Garvora.Pos.Delegation.";

    private readonly object _lock;
    private readonly Dictionary<string, IStationKey> _open;

    public PosKeyring(IStationKeyStore store, string installationId)
    {
        _store = store;
        _installationId = installationId;
        _lock = new object();
        _open = new(StringComparer.Ordinal);
    }

    public string InstallationId => _installationId;

    public static string DeviceName(string installationId) => DevicePrefix + installationId;

    /// <summary>Per-person name for a delegation signing key.</summary>
    public static string DelegationName(string installationId, string personKey)
        => DelegationPrefix + installationId + "." + B64u.Sha256(personKey)[..22];

    public IStationKey? DeviceKey() => Open(DeviceName(_installationId));

    public IStationKey DeviceKeyOrCreate() => OpenOrCreate(DeviceName(_installationId));

    public IStationKey? DelegationKey(string personKey) => Open(DelegationName(_installationId, personKey));

    public IStationKey DelegationKeyOrCreate(string personKey) => OpenOrCreate(DelegationName(_installationId, personKey));

    public void DeleteDeviceKey()
    {
        string name = DeviceName(_installationId);
        lock (_lock)
        {
            // Dropping the cached handle first makes a later DeviceKey call go back to the store
            // rather than return the deleted key; a disposable handle is disposed here.
            if (_open.Remove(name, out var k)) (k as IDisposable)?.Dispose();
            _store.Delete(name);
        }
    }

    private IStationKey? Open(string name)
    {
        lock (_lock)
        {
            if (_open.TryGetValue(name, out var k)) return k;
            var opened = _store.Open(name);
            // Only successful opens are cached, so a missing key is looked up in the store again
            // on the next call.
            if (opened is not null) _open[name] = opened;
            return opened;
        }
    }

    private IStationKey OpenOrCreate(string name)
    {
        lock (_lock)
        {
            // Open takes the same lock again, and C# locks are reentrant, so the check and the
            // create happen under one hold and two callers cannot both create the same name.
            if (Open(name) is { } k) return k;
            var created = _store.Create(name);
            _open[name] = created;
            return created;
        }
    }
}
