namespace Garvora.Core.Config;

/// <summary>A brand's own AWS pool resources. Resolved per brand from
/// <see cref="Brands.PoolFacts"/> — the one coupling point to the static
/// provider — so no code asks "which build is this" to pick a pool.</summary>
public sealed record BrandPoolFacts(
    string CognitoRegion, string UserPoolId, string UserPoolClientId,
    string IdentityPoolId, string StorageRegion);

/// <summary>
/// C# extension members add the pool properties to BrandInfo, so the record itself holds no pool
/// data.
/// </summary>
public static class BrandInfoPoolExtensions
{
    extension(BrandInfo brand)
    {
        // Keyed by the brand's Domain; null when the provider has no entry for it.
        private BrandPoolFacts? Pool
            => Brands.PoolFacts.TryGetValue(brand.Domain, out var f) ? f : null;

        // Empty string when the brand has no facts (custom build): consumers then
        // fall back to their own appsettings source instead of a lie.
        public string CognitoRegion => brand.Pool?.CognitoRegion ?? "";
        public string UserPoolId => brand.Pool?.UserPoolId ?? "";
        public string UserPoolClientId => brand.Pool?.UserPoolClientId ?? "";
        public string IdentityPoolId => brand.Pool?.IdentityPoolId ?? "";
        public string StorageRegion => brand.Pool?.StorageRegion ?? "";
    }
}
