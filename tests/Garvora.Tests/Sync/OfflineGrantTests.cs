/*
 * Checks the offline grant from issue to offline use. A grant is fetched from the backend for the
 * signed-in owner and kept in an in-memory store. With the backend stopped, capability checks are
 * answered from that stored grant alone. Finally, a token whose claims were edited is verified
 * against the client's keys.
 */
using System.Text;
using Garvora.Sync;
using Garvora.Tests.Auth;

namespace Garvora.Tests.Sync;

[Collection(AuthCollection.Name)]
public sealed class OfflineGrantTests
{
    [Fact]
    public async Task AGrantIsIssuedThenCheckedOffline()
    {
        await using var auth = await AuthRig.StartAsync();
        var sessions = (await auth.OwnerAsync()).Sessions;
        var (owner, sub) = ((await sessions.CurrentOwnerIdAsync())!, (await sessions.CurrentUserSubAsync())!);
        var store = new InMemoryOfflineGrantStore();
        var grants = OfflineGrantClient.ForSession(sessions, store, () => "inst-1", auth.Http());

        var claims = await grants.FetchAsync("pos", "L1");

        Assert.NotNull(claims);
        Assert.Equal(owner, claims.OwnerId);
        Assert.NotNull(grants.LanKeys(owner, sub, "L1"));
        await auth.StopBackendAsync();
        // Offline: the stored grant alone answers, within its scope only.
        var orders = new OfflineGrant.Need(["orders"], Write: true, LocationId: "L1");
        Assert.True(grants.CapabilityFor(orders, owner, sub).Allowed);
        // The same need at location L2 falls outside the grant, which was fetched for L1.
        Assert.Equal("out_of_scope", grants.CapabilityFor(orders with { LocationId = "L2" }, owner, sub).Code);
        Assert.Equal("no_grant", grants.CapabilityFor(orders, owner, "someone-else").Code);

        // A grant whose claims were altered no longer verifies.
        var token = grants.CurrentToken()!.Split('.');
        var claimsJson = Encoding.UTF8.GetString(Convert.FromBase64String(B64(token[1])));
        // Keeps the original header and signature but puts in a claims part naming another owner,
        // re-encoded as unpadded base64url.
        var forged = token[0] + "." + Convert.ToBase64String(Encoding.UTF8.GetBytes(claimsJson.Replace(owner, "owner-2")))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_') + "." + token[2];
        Assert.Equal("bad_signature", Assert.IsType<OfflineGrant.VerifyResult.Rejected>(
            OfflineGrant.Verify(forged, grants.Keys(), new OfflineGrant.Expect())).Code);
    }

    private static string B64(string url)
    {
        var s = url.Replace('-', '+').Replace('_', '/');
        // Pads to a multiple of four: a 10-character input gets (4 - 10 % 4) % 4 = 2 '=' signs,
        // and an 8-character one gets none.
        return s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
    }
}
