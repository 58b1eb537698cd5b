/*
 * Resolves the brand circuit and candidate brands in the order pinned brand, then region, then
 * time zone, with the time zone fixed to Europe/Moscow.
 */
using Garvora.Auth.Contour;
using Garvora.Core.Config;

namespace Garvora.Tests.Auth;

public sealed class ContourTests
{
    [Fact]
    public async Task TheContourComesFromThePinnedBrandThenTheRegionThenTheTimeZone()
    {
        var path = Path.Combine(Path.GetTempPath(), "garvora-contour-" + Guid.NewGuid().ToString("N"), "contour.json");
        var prefs = new ContourPrefs(path);
        // Each resolver gets its own prefs over the same file, so it sees a pin written through
        // prefs; a null region is passed on as is, leaving the time zone to decide.
        ContourResolver Resolver(string? region) => new(new ContourPrefs(path), null, () => region!, () => TzCountry.Of("Europe/Moscow")!);

        Assert.Equal(BrandCircuit.Yc, (await Resolver(null).ResolveAsync()).Preferred);
        var byRegion = await Resolver("DE").ResolveAsync();
        Assert.Equal(BrandCircuit.Aws, byRegion.Preferred);
        Assert.Equal(Brands.Default, byRegion.Candidates[0]);
        Assert.Contains(Brands.GarvoraRu, byRegion.Candidates);

        prefs.SetBrandDomain(Brands.GarvoraGe.Domain);
        var pinned = await Resolver("RU").ResolveAsync();
        Assert.True(pinned.Explicit);
        Assert.Equal([Brands.GarvoraGe], pinned.Candidates);
    }
}
