namespace Garvora.Tsd.Tasks;

// Offline fallback list. Keyed by the caller's scope (warehouse, or ""
// for "all") and mine flag; the session is single-account, so no owner
// dimension is needed. Disk-backed in the running app so the last list
// survives exiting the program; memory-backed in tests.
public interface ITasksCache
{
    void Save(string scope, bool mine, string json, long atMs);

    (string Json, long AtMs)? Load(string scope, bool mine);
}

// In-memory cache for tests.
public sealed class MemoryTasksCache : ITasksCache
{
    private readonly Dictionary<string, (string Json, long AtMs)> _map = new(StringComparer.Ordinal);

    public void Save(string scope, bool mine, string json, long atMs)
    {
        // Key puts the flag first, e.g. mine=true, scope "w1" becomes "True|w1"; "" scope gives
        // "True|".
        lock (_map)
            _map[$"{mine}|{scope}"] = (json, atMs);
    }

    public (string Json, long AtMs)? Load(string scope, bool mine)
    {
        // Locked because Save and Load may run from different threads against the same dictionary.
        lock (_map)
        {
            return _map.TryGetValue($"{mine}|{scope}", out var v)
                ? v
                : null;
        }
    }
}
