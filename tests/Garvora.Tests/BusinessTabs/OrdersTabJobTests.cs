/*
 * Presses the orders tab's marketplace buttons on one Wolt order. The presses go through an
 * AggregatorActionsController over SessionAggregatorApi, built on the rig's environment and clock.
 * Each RunAsync is given the order's current status string. A null result means the action went
 * through, and StateOf then reports the status the controller applied.
 */
using Garvora.Business.Orders;
using Garvora.Tests.Auth;
using Garvora.Tests.Business;

namespace Garvora.Tests.BusinessTabs;

/// <summary>The orders tab's marketplace buttons: <see cref="AggregatorActionsController"/> over the back office's
/// <see cref="SessionAggregatorApi"/>, as the tab creates them, against the backend stand-in.</summary>
[Collection(AuthCollection.Name)]
public sealed class OrdersTabJobTests : IAsyncLifetime
{
    private readonly BusinessRig _rig = new();
    public Task InitializeAsync() => _rig.InitializeAsync();
    public Task DisposeAsync() => _rig.DisposeAsync();

    [Fact]
    public async Task A_marketplace_order_is_accepted_then_readied_and_a_step_out_of_turn_is_refused()
    {
        var aggregator = new AggregatorActionsController(new SessionAggregatorApi(_rig.Env), _rig.Env.NowMs);
        // Builds the same Wolt order request at loc-1 for every press, varying only the action.
        AggregatorRequest Press(AggregatorAction action) => new(AggregatorChannel.Wolt, "loc-1", "wolt-9", action);

        // Ready on a new order is out of turn and returns AggregatorFailure.Platform, yet the
        // Accept that follows still succeeds.
        Assert.Equal(AggregatorFailure.Platform, await aggregator.RunAsync(Press(AggregatorAction.Ready), "new"));
        Assert.Null(await aggregator.RunAsync(Press(AggregatorAction.Accept), "new"));
        Assert.Equal("in_progress", aggregator.StateOf("wolt-9")!.AppliedStatus);
        Assert.Null(await aggregator.RunAsync(Press(AggregatorAction.Ready), "in_progress"));
        Assert.Equal("awaiting_pickup", aggregator.StateOf("wolt-9")!.AppliedStatus);
        // Reject while the order awaits pickup is refused the same way.
        Assert.Equal(AggregatorFailure.Platform, await aggregator.RunAsync(Press(AggregatorAction.Reject), "awaiting_pickup"));
    }
}
