namespace Garvora.Pos.Card;

/// <summary>
/// In-memory <see cref="IJournalStorage"/> — nothing written to disk, instant and leak-free.
/// Lock-guarded, so concurrent store calls never tear a read-modify-write.
/// </summary>
public sealed class MemoryJournalStorage : IJournalStorage
{
    private readonly Dictionary<string, string> _map = new();
    private readonly System.Threading.Lock _lock = new();

    /// <inheritdoc />
    public string? GetItem(string key)
    {
        // A missing key returns null rather than throwing, matching the file store's answer for an
        // absent file.
        lock (_lock) return _map.TryGetValue(key, out var value) ? value : null;
    }

    /// <inheritdoc />
    public void SetItem(string key, string value)
    {
        lock (_lock) _map[key] = value;
    }

    /// <inheritdoc />
    public void RemoveItem(string key)
    {
        // Removing an absent key is a silent no-op, like the file store.
        lock (_lock) _map.Remove(key);
    }

    /// <inheritdoc />
    public void SetAside(string key, string asideKey)
    {
        lock (_lock)
            if (_map.Remove(key, out var value))
                _map[asideKey] = value;
    }
}
