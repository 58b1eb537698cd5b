/*
 * Persists station state JSON as one named entry in the platform secret store, named pos-station
 * by default; Load, Save and Delete each pass straight through to that entry.
 */
namespace Garvora.Sync.Autonomy;

using Garvora.Core.Platform;

/// <summary>Stores persisted station state through the platform <see cref="ISecretStore"/>.</summary>
public sealed class SecretPosStationStore : IPosStationStore
{
    private ISecretStore _secrets;
    private string _name;

    public SecretPosStationStore(ISecretStore secrets, string name = "pos-station")
    {
        _secrets = secrets;
        _name = name;
    }

    public string? Load() => _secrets.Read(_name);

    public void Save(string json) => _secrets.Write(_name, json);

    public void Delete() => _secrets.Delete(_name);
}
