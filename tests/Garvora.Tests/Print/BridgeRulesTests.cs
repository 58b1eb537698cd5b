/*
 * Checks the bridge's pairing and job rules against the LAN bridge stub. A bad pin or a declined
 * fingerprint leaves setup without a bridge, and an address with no listener ends as unreachable.
 * The print client dedupes a resent job id and rejects a stale token.
 */
using Garvora.LanBridge.Stub;
using Garvora.Print;
using Garvora.Print.Bridge;
using Garvora.Print.Queue;
using Garvora.Print.Render;
using Garvora.Print.Spec;

namespace Garvora.Tests.Print;

public class BridgeRulesTests
{
    /// <summary>
    /// Each test builds a fresh runtime over a memory job store, so no job carries over between
    /// tests.
    /// </summary>
    private static PrintRuntime Runtime() =>
        new(LabelLayoutSpec.Bundled(), new GridTextRasterizer(), new PrintSetupStore(), new MemoryJobStore());

    [Fact]
    public async Task AWrongPinOrADifferingCodeSavesNoPairing()
    {
        await using var bridge = await LanBridgeStub.StartAsync("4321");
        using var rt = Runtime();

        // Start with the wrong pin fails before any fingerprint is offered, so the later
        // Confirm(true) still shows InvalidPin.
        await rt.BridgePair.Start(bridge.Host, bridge.Port, "0000");
        await rt.BridgePair.Confirm(true);
        Assert.Equal(LanPairError.InvalidPin, rt.BridgePair.State.Error);

        await rt.BridgePair.Start(bridge.Host, bridge.Port, "4321");
        // Declining the fingerprint records FpRejected and clears the pending confirmation. Setup
        // still holds no bridge.
        await rt.BridgePair.Confirm(false);
        Assert.Equal(LanPairError.FpRejected, rt.BridgePair.State.Error);
        Assert.Null(rt.BridgePair.State.Confirm);
        Assert.Null(rt.Setup.State.Bridge);
    }

    [Fact]
    public async Task NothingListeningIsUnreachable()
    {
        // Binding port 0 and then stopping the listener yields a port with nothing listening on
        // it.
        var closed = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        closed.Start();
        var port = ((System.Net.IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        using var rt = Runtime();

        await rt.BridgePair.Start("127.0.0.1", port, "4321");

        Assert.Equal(LanPairError.Unreachable, rt.BridgePair.State.Error);
        // Busy is cleared once the attempt fails.
        Assert.False(rt.BridgePair.State.Busy);
    }

    [Fact]
    public async Task AResentJobIsDedupedAndAStaleTokenIsRejected()
    {
        await using var bridge = await LanBridgeStub.StartAsync("4321");
        var client = new BridgePrintClient();
        var paired = Assert.IsType<LanPairOutcome<BridgeLink>.Success>(
            await client.PairAsync(bridge.Host, bridge.Port, "4321", bridge.Fingerprint.ToLowerInvariant(), "tsd-1", "TSD"));
        var link = paired.Pair;

        Assert.Equal(BridgePrintOutcome.Printed.Instance, await client.PrintAsync(link, "job-1", [7]));
        // Sending the same job id again is answered as Deduped, and the stub keeps only one copy.
        Assert.Equal(BridgePrintOutcome.Deduped.Instance, await client.PrintAsync(link, "job-1", [7]));
        // Only the token changes in this record copy, and the bridge rejects the job.
        Assert.IsType<BridgePrintOutcome.Rejected>(await client.PrintAsync(link with { Token = "stale" }, "job-2", [7]));
        Assert.Equal(["job-1"], bridge.Printed.Keys);
    }
}
