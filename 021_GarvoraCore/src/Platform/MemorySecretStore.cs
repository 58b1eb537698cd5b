namespace Garvora.Core.Platform;

/// <summary>
/// Хранилище секретов в памяти — только для тестов (<see cref="ISecretStore"/>).
/// </summary>
public sealed class MemorySecretStore : ISecretStore
{
    /// <summary>
    /// Ordinal comparison keeps names case-sensitive, so "Token" and "token" are separate entries.
    /// </summary>
    private readonly Dictionary<string, string> _values = new(StringComparer.Ordinal);
    private readonly object _lock = new();

    /// <inheritdoc />
    public string? Read(string name)
    {
        lock (_lock)
            return _values.TryGetValue(name, out var value) ? value : null;
    }

    /// <inheritdoc />
    public void Write(string name, string? value)
    {
        lock (_lock)
        {
            // A null value removes the entry, so Read then returns null exactly as for a name
            // never written.
            if (value is null)
                _values.Remove(name);
            else
                _values[name] = value;
        }
    }

    /// <inheritdoc />
    public void Delete(string name)
    {
        lock (_lock)
            _values.Remove(name);
    }

    /// <summary>Удалить всё хранилище разом — хелпер для тестов (выхода пользователя).</summary>
    public void Clear()
    {
        lock (_lock)
            _values.Clear();
    }
}
