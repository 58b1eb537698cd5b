namespace Garvora.Sync;

/// <summary>
/// The partition a snapshot is written under: an identity key plus an
/// optional station location.
/// </summary>
public sealed record CopyScope(
    string Identity,
    string? LocationId = null)
{
    /// <summary>The storage key: identity plus the optional station leg.</summary>
    public string Key => LocationId is { Length: > 0 } loc ? $"{Identity}:{loc}" : Identity;

    /// <summary>The scope for a resolved identity, optionally at a station.</summary>
    public static CopyScope Of(CacheIdentity id, string? locationId = null) =>
        new(id.Key(), locationId);

    /// <summary>The account's shared station scope, optionally at a location.</summary>
    public static CopyScope Station(CacheIdentity id, string? locationId = null) =>
        new(id.StationIdentity, locationId);
}
