namespace Garvora.Core.Config;

public static class BrandSettle
{
    /// <summary>The store key of an account's profile.</summary>
    public static string ProfileKey(string ownerId)
        => $"users/{ownerId}/userprofile.json";

    /// <summary>
    /// Login-time probe: the first brand in AWS probe order whose data bucket
    /// holds the profile; the assumed brand when none does.
    /// </summary>
    public static async Task<BrandInfo> SettleAwsAsync(BrandInfo assumed,
        Func<string, Task<bool>> hasProfile)
    {
        // Probes run one at a time in order and stop at the first hit; an exception from
        // hasProfile propagates and ends the search.
        foreach (var candidate in Brands.AwsProbeOrder(assumed))
        {
            if (await hasProfile(candidate.DataBucket).ConfigureAwait(false)) return candidate;
        }
        // Returns the assumed brand even when it is a YC brand that was never probed.
        return assumed;
    }
}
