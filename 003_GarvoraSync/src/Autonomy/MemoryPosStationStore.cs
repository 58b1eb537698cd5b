/*
 * Keeps station state JSON in memory only: Load returns what the constructor or Save last set, and
 * Delete resets it to null.
 */
namespace Garvora.Sync.Autonomy;

/// <summary>In-memory station state store.</summary>
public sealed class MemoryPosStationStore : IPosStationStore
{
    public MemoryPosStationStore(string? json = null) => Json = json;

    public string? Json { get; private set; }

    public string? Load() => Json;

    public void Save(string json) => Json = json;

    public void Delete() => Json = null;
}
