/*
 * Tests that the LAN handshake over loopback TCP refuses a peer whose key ring does not share a
 * key with the listener's, and that both sides end with a failed result.
 */
using Garvora.Sync;

namespace Garvora.Tests.Sync;

public sealed class LanLinkTests
{
    /// <summary>
    /// Builds a single-key ring for venue L1 whose 32 key bytes all equal fill and whose id
    /// includes fill, so two fills produce rings with no key in common.
    /// </summary>
    private static LanKeyRing Ring(byte fill) =>
        LanKeyRing.Of("L1", [new LanKey("k-" + fill, "2026-01-01", Enumerable.Repeat(fill, 32).ToArray())], "2026-01-01")!;

    /// <summary>Listens on 127.0.0.1 with <paramref name="serverRing"/> and returns the first handshake result.</summary>
    private static async Task<(TcpLanNetwork Net, LanEndpoint At, Task<LanHandshakeResult> Server)> ListenAsync(LanKeyRing serverRing)
    {
        var net = new TcpLanNetwork(() => "127.0.0.1");
        // Only the first handshake result is kept; TrySetResult ignores any later connection
        // instead of throwing.
        var server = new TaskCompletionSource<LanHandshakeResult>();
        var at = await net.ListenAsync(async link => server.TrySetResult(await LanHandshake.ServerAsync(link, serverRing)));
        return (net, at, server.Task);
    }

    [Fact]
    public async Task APeerWithAnotherKeyIsDenied()
    {
        var (serverNet, at, serverSide) = await ListenAsync(Ring(7));
        var clientNet = new TcpLanNetwork(() => "127.0.0.1");
        try
        {
            // The client presents ring 8 to a server holding ring 7, so the client fails with
            // UnknownKey and the server side fails as well.
            var client = await LanHandshake.ClientAsync(await clientNet.ConnectAsync("127.0.0.1", at.Port), Ring(8));
            Assert.Equal(LanHandshake.UnknownKey, Assert.IsType<LanHandshakeResult.Failed>(client).Code);
            Assert.IsType<LanHandshakeResult.Failed>(await serverSide);
        }
        finally { clientNet.Close(); serverNet.Close(); }
    }
}
