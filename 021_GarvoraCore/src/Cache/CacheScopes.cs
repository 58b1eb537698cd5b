namespace Garvora.Core.Cache;

/// <summary>Reading the cache scope keys: a person key is the account key
/// (<c>circuit:domain:ownerId</c>) followed by <c>:sub</c>.</summary>
public static class CacheScopes
{
    /// <summary>The account a person key belongs to; null when the key carries no account part.</summary>
    public static string? AccountOf(string person)
    {
        var cut = person.LastIndexOf(':');
        return cut <= 0 || cut == person.Length - 1 ? null : person[..cut];
    }
}
