namespace Garvora.Core.Config;

/// <summary>
/// In-pool brand resolution — the play-store path, where every brand shares
/// one pool and the host build carries no identity.
/// </summary>
public static class BrandSettle
{
    /// <summary>S3 profile key for a user id.</summary>
    public static string ProfileKey(string ownerId) => $"users/{ownerId}/userprofile.json";

    /// <summary>
    /// Find which brand owns a signed-in profile. <paramref name="assumed"/>
    /// is the host's brand (host domain / build default); the rest of
    /// <see cref="Brands.AwsProbeOrder"/> follows as a bounded fallback.
    /// <paramref name="hasProfile"/> is the one S3 liveness probe — injected
    /// so this logic does no I/O. Falls back to <paramref name="assumed"/>.
    /// </summary>
    public static async Task<BrandInfo> SettleAwsAsync(
        BrandInfo assumed, Func<BrandInfo, Task<bool>> hasProfile)
    {
        // Probes run one at a time in order, and the first brand with a profile wins, so the order
        // decides ties.
        foreach (var candidate in Brands.AwsProbeOrder(assumed))
        {
            if (await hasProfile(candidate).ConfigureAwait(false))
                return candidate;
        }
        // No probe said yes, so keep the assumed brand. A throwing probe propagates instead.
        return assumed;
    }
}
