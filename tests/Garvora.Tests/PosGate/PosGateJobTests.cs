/*
 * Checks two gates at the till. While training mode is on, the write gate refuses a gift card
 * sale, a cash movement and a refund, and it journals each refusal. A debt above the location's
 * limit stops at a confirmation question without writing a ledger entry. The gate is installed
 * with PosWriteGate.Use, so the refusals apply only to controller calls made while that scope is
 * live.
 */
using Garvora.Orders.Pay;
using Garvora.Pos.Design.Session;
using Garvora.Pos.Host;
using Garvora.Pos.Money;
using Garvora.Pos.Service.Training;
using Garvora.Tests.Auth;
using Garvora.Tests.Orders;
using Garvora.Tests.PosController;
using Garvora.Tests.PosHost;

namespace Garvora.Tests.PosGate;

/// <summary>The till's gates (019 Controller and Host): the design/training write gate in front of the money writes,
/// and the debt limit the pay page reads from the location's settings on moto's S3 (as the till's shell answers it,
/// <see cref="Garvora.Tests.PosTill.TillAnswers"/>).</summary>
[Collection(AuthCollection.Name)]
public sealed class PosGateJobTests(OrdersRig rig) : IClassFixture<OrdersRig>
{
    private static readonly Dictionary<string, string> NoOptions = [];

    [Fact]
    public async Task InTrainingModeAGiftCardSaleACashMovementAndARefundAreRefusedByTheWriteGate()
    {
        await using var till = await PosController.PosTill.OpenAsync(rig, "till-g1");
        var c = till.Controller;
        // Opens a shift with 100 and records a cash sale before the gate exists, so both writes go
        // through.
        var shift = await c.OpenShiftAsync(OrdersRig.LocationId, 100, null, default);
        var sale = await c.RecordBackfillReceiptAsync(new RecordReceiptInput
        {
            LocationId = OrdersRig.LocationId, Items = [new ReceiptItemInput("soup", "Soup", "", 1, 6, 6)],
            Subtotal = 6, Total = 6, Currency = "USD", PayMethod = ReceiptPayMethod.Cash, Type = ReceiptType.Sale,
        });
        var gate = new PosWriteGate();
        // The gate takes effect for the controller's calls until the scope is disposed.
        using var scope = PosWriteGate.Use(gate);
        var training = new PosTrainingMode(() => gate);
        training.Bind(null!, OrdersRig.LocationId);
        // Enable returns true once training is on, and from then on the gate refuses money writes.
        Assert.True(training.Enable(new PosTrainingBy("s1", "Nina")));

        var card = await Assert.ThrowsAsync<PosWriteFrozenException>(() => c.SellGiftCardAsync(OrdersRig.LocationId, shift.Id, 20,
            "cash", null, "en", "gcs-" + Guid.NewGuid().ToString("N"), "Gift card"));
        var movement = await Assert.ThrowsAsync<PosWriteFrozenException>(() => c.AddShiftMovementAsync(OrdersRig.LocationId, shift.Id,
            CashMovementType.PayIn, 10, "change"));
        var refund = await Assert.ThrowsAsync<PosWriteFrozenException>(() => c.RefundSaleAsync(OrdersRig.LocationId, shift.Id, sale.Id,
            sale, new Dictionary<int, double> { [0] = 1 }, false, false, "cold", ReceiptPayMethod.Cash, null, null, default));

        // Each refusal names the write point it hit, in the order the calls were made.
        Assert.Equal([PosWritePoint.StoredValue, PosWritePoint.CashMovement, PosWritePoint.Refund], [card.Point, movement.Point, refund.Point]);
        // Three refusals produce three journal entries.
        Assert.Equal(3, gate.Journal.Count);
        // Nothing reached the shift or the refund sagas.
        Assert.Empty((await c.CurrentShiftAsync(OrdersRig.LocationId))!.Movements);
        Assert.Empty(till.RefundSagas.All());
    }

    [Fact]
    public async Task ADebtBeyondTheLocationsLimitAsksTheGatesQuestionAndRecordsNothing()
    {
        var storage = rig.Owner.Storage;
        var owner = (await rig.Owner.Sessions.CurrentOwnerIdAsync())!;
        // Sets the location's debt limit to 1000 minor units.
        await storage.UploadTextAsync(rig.Brand.DataBucket, TakingLocationSettings.KeyOf(owner, OrdersRig.LocationId),
            """{"name":"Nord","settings":{"debt":{"limitMinor":1000}}}""");
        await using var seat = await PosSeat.OpenAsync(rig, "till-g2");
        var checkout = seat.Checkout;
        Assert.True(seat.Taking.NewTicket());
        // Two soups at 6 make 12, which is 1200 minor units and above the limit of 1000.
        seat.Controller.AddLine(PosSeat.Dish("soup", "Soup", 6), NoOptions, [], 2);
        // Checkout moves the ticket to the paying state.
        await checkout.CheckoutAsync();
        Assert.NotNull(checkout.State.Value.Paying);
        await rig.Pipeline.DrainAsync();
        // A random phone suffix keeps this guest distinct between runs.
        var guest = new DebtGuest("+1 555 01" + Random.Shared.Next(10, 99), "Bo");

        await checkout.DebtOpenAsync();
        // The first try opens the order's detail when the pay page has no quote for it yet ("still loading").
        for (var tries = 0; tries < 100; tries++)
        {
            // Up to 100 tries, 100 ms apart, which caps the wait at about ten seconds.
            await checkout.PayDebtAsync(0, null!, null!, guest, false);
            if (checkout.State.Value.Debt.Error is null) break;
            await Task.Delay(100);
        }

        Assert.Equal(1000, checkout.State.Value.Debt.LimitMinor);
        // A confirmation is set, so the gate asked its question instead of recording the debt.
        Assert.NotNull(checkout.State.Value.Debt.Confirm);
        // The guest's balance is 0, which shows that no debt was recorded.
        Assert.Equal(0, Debts.BalanceOf(await seat.Controller.LoadDebtLedgerAsync(OrdersRig.LocationId), guest.Phone));
    }
}
