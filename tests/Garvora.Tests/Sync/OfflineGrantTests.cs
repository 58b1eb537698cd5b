using System.Text;
using Garvora.Backend;
using Garvora.Sync;

namespace Garvora.Tests.Sync;

public sealed class OfflineGrantTests
{
    [Fact]
    public async Task AGrantIsIssuedThenCheckedOffline()
    {
        var (app, baseUrl) = await BackendHost.StartAsync();
        await using var _ = app;
        var store = new InMemoryOfflineGrantStore();
        var grants = OfflineGrantClient.ForSession(new TestSessions(baseUrl), store, () => "inst-1");

        var claims = await grants.FetchAsync("pos", "L1");

        Assert.NotNull(claims);
        Assert.Equal("owner-1", claims.OwnerId);
        Assert.NotNull(grants.LanKeys("owner-1", "sub-1", "L1"));
        await app.StopAsync();
        // Offline: the stored grant alone answers, within its scope only.
        var orders = new OfflineGrant.Need(["orders"], Write: true, LocationId: "L1");
        Assert.True(grants.CapabilityFor(orders, "owner-1", "sub-1").Allowed);
        Assert.Equal("out_of_scope", grants.CapabilityFor(orders with { LocationId = "L2" }, "owner-1", "sub-1").Code);
        Assert.Equal("no_grant", grants.CapabilityFor(orders, "owner-1", "someone-else").Code);

        // A grant whose claims were altered no longer verifies.
        var token = grants.CurrentToken()!.Split('.');
        var claimsJson = Encoding.UTF8.GetString(Convert.FromBase64String(B64(token[1])));
        var forged = token[0] + "." + Convert.ToBase64String(Encoding.UTF8.GetBytes(claimsJson.Replace("owner-1", "owner-2")))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_') + "." + token[2];
        Assert.Equal("bad_signature", Assert.IsType<OfflineGrant.VerifyResult.Rejected>(
            OfflineGrant.Verify(forged, grants.Keys(), new OfflineGrant.Expect())).Code);
    }

    private static string B64(string url)
    {
        var s = url.Replace('-', '+').Replace('_', '/');
        return s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
    }
}
