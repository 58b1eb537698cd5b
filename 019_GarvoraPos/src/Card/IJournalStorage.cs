namespace Garvora.Pos.Card;

/// <summary>Key/value storage for the card-charge journal.</summary>
public interface IJournalStorage {
    /// <summary>
    /// Null means no value is stored under the key.
    /// </summary>
    string? GetItem(string key);
    void SetItem(string key, string value);
    void RemoveItem(string key);
    /// <summary>Moves the value under <paramref name="key"/> to <paramref name="asideKey"/>, kept for review.</summary>
    void SetAside(string key, string asideKey);
}
