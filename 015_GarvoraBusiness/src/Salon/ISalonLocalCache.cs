namespace Garvora.Business.Salon;

/// <summary>
/// Локальный кэш строковых значений по ключу.
/// </summary>
public interface ISalonLocalCache
{
    /// <summary>
    /// Null means the key has no cached value.
    /// </summary>
    string? Peek(string key);
    void Put(string key, string value);
}
