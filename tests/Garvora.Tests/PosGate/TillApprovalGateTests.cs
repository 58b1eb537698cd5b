using Garvora.Pos.Money;
using Garvora.Pos.Money.Comp;
using Garvora.Pos.OrderLifecycle;
using Garvora.Pos.Taking;
using Garvora.Tests.Auth;
using Garvora.Tests.Orders;
using Garvora.Tests.PosHost;
using Garvora.Tests.PosTill;
using ReceiptApproval = Garvora.Pos.Money.ReceiptApproval;

namespace Garvora.Tests.PosGate;

/// <summary>The manager's approval the till's sheets ask of the operator at the till, through the classes they call: the
/// write-off (<see cref="PosWriteoff.NeedsApproval"/>), the staff meal (<see cref="PosStaffMeal.NeedsApproval"/> with
/// the role's discount cap) and the cancel of an order picked from the orders list (the controller's void rights,
/// then its cancel with the reason and the approver, written to the stored order).</summary>
[Collection(AuthCollection.Name)]
public sealed class TillApprovalGateTests(OrdersRig rig) : IClassFixture<OrdersRig>
{
    [Fact]
    public async Task AWaiterNeedsAManagerToWriteOffToCloseAStaffMealAndToCancelAnOrderFromTheList()
    {
        var waiter = PosPermissions.Of("waiter", null);
        var manager = PosPermissions.Of("manager", null);
        Assert.True(PosWriteoff.NeedsApproval(waiter));
        Assert.False(PosWriteoff.NeedsApproval(manager));
        // A meal within the allowance still needs a manager when the role may not give 100% off.
        var meal = new StaffMealDraft("guest", Note: "Supplier visit");
        Assert.True(PosStaffMeal.NeedsApproval(meal, false, waiter));
        Assert.False(PosStaffMeal.NeedsApproval(meal, false, manager));

        await using var pipeline = rig.Pipeline.Start();
        await using var till = await TillRig.OpenAsync(rig, "till-ga");
        till.Controller.VoidPermissions = () => waiter;
        var orderId = await rig.PlaceAsync("new", ("c1", "Soup", 6, false));
        await till.Monitor.RefreshAsync();
        Assert.True(till.Taking.OpenOrder(till.Monitor.Orders.Orders.Single(o => string.Equals(o.OrderId, orderId, StringComparison.OrdinalIgnoreCase))));
        Assert.True(PosOrderLifecycle.CancelNeedsPin(till.Controller.CanVoidNow));

        var approval = new ReceiptApproval { BySub = "mgr-1", ByName = "Mira", ByRole = "manager", Kind = "void", Via = "pin" };
        var cancelled = await till.Controller.CancelTicketOrderAsync("Guest left", approval);
        Assert.True(cancelled.Ok, cancelled.Detail);
        await PosSeat.UntilAsync(() => till.TillSync.Status.Waiting == 0);
        await rig.Pipeline.DrainAsync();
        var canon = await rig.Orders.FetchOrderCanonAsync(OrdersRig.Domain, orderId);
        Assert.Equal("cancelled", (string?)canon["status"]);
        Assert.Equal("Guest left", (string?)canon["cancelReason"]);
        Assert.Equal("mgr-1", (string?)canon["approval"]?["bySub"]);
    }
}
