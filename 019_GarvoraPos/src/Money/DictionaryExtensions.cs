namespace Garvora.Pos.Utils;

/// <summary>Dictionary helpers.</summary>
public static class DictionaryExtensions
{
    /// <summary>The value under <paramref name="key"/>, added new when absent.</summary>
    public static TValue GetOrAdd<TKey, TValue>(this Dictionary<TKey, TValue> map, TKey key)
        where TKey : notnull where TValue : new()
    {
        if (!map.TryGetValue(key, out var value)) map[key] = value = new TValue();
        return value;
    }
}
