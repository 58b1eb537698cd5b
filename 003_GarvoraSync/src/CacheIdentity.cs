namespace Garvora.Sync;

/// <summary>
/// The partition a copy belongs to: cloud:brand:ownerId:sub, optionally
/// followed by a locationId for station-specific data.
/// </summary>
public sealed record CacheIdentity(
    string Cloud, string Brand, string OwnerId, string Sub)
{
    /// <summary>The partition key for this identity. An empty locationId
    /// is treated the same as a missing one.</summary>
    public string Key(string? locationId = null)
    {
        // Parts are joined unescaped, so a colon inside any part would shift the fields and break
        // Parse.
        var bare = $"{Cloud}:{Brand}:{OwnerId}:{Sub}";
        // For example, locationId "L1" gives "c:b:o:s:L1", while null or "" gives "c:b:o:s".
        return string.IsNullOrEmpty(locationId) ? bare : $"{bare}:{locationId}";
    }

    /// <summary>The station key variant, with the locationId appended last.</summary>
    public string StationKey(string locationId) =>
        $"{Cloud}:{Brand}:{OwnerId}:station:{locationId}";

    /// <summary>The station scope shared by every person at the account's stations; <see cref="StationKey"/> extends it by a location.</summary>
    public string StationIdentity => $"{Cloud}:{Brand}:{OwnerId}:station";

    /// <summary>Same partition ignoring the sub.</summary>
    public bool SameAccount(CacheIdentity other) =>
        Cloud == other.Cloud && Brand == other.Brand && OwnerId == other.OwnerId;

    /// <summary>Parses a partition key without a location back into its
    /// identity. Returns null for a malformed key.</summary>
    public static CacheIdentity? Parse(string? key)
    {
        // Any key with a location has five parts and parses to null. Whitespace is trimmed only at
        // the ends, so " a:b:c:d " still parses.
        var parts = (key ?? "").Trim().Split(':');
        return parts.Length == 4 && parts.All(s => s.Length > 0)
            ? new CacheIdentity(parts[0], parts[1], parts[2], parts[3]) : null;
    }

    /// <summary>The cache identity from the current session, or null when
    /// signed out or when the session cannot be read.</summary>
    public static async ValueTask<CacheIdentity?> CurrentAsync(
        Garvora.Core.Session.ISessionProviding sessions, CancellationToken ct = default)
    {
        // A session-service fault is "no cache identity", but cancellation
        // of the caller's own token is propagated.
        try
        {
            // Checked first so a signed-out session never reaches the owner and sub lookups.
            if (!await sessions.IsSignedInAsync(ct).ConfigureAwait(false)) return null;
            var owner = await sessions.CurrentOwnerIdAsync(ct).ConfigureAwait(false);
            var sub = await sessions.CurrentUserSubAsync(ct).ConfigureAwait(false);
            // Both values must be non-empty, since an empty part would produce a key that Parse
            // rejects.
            if (string.IsNullOrEmpty(owner) || string.IsNullOrEmpty(sub)) return null;
            var brand = sessions.Brand;
            var cloud = SyncRuntime.CloudOf(brand);
            return new CacheIdentity(cloud, brand.Domain, owner, sub);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception) { return null; }
    }
}
