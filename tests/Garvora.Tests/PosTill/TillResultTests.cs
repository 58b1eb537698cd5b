using Garvora.LanBridge.Stub;
using Garvora.Orders.Pay;
using Garvora.Pos.Card;
using Garvora.Pos.Host;
using Garvora.Tests.Auth;
using Garvora.Tests.Orders;
using Garvora.Tests.PosHost;

namespace Garvora.Tests.PosTill;

/// <summary>The till's results its pay page and sheets show (<see cref="TillRig"/>): a card charge whose answer was lost,
/// decided paid by the operator, and a sale outside an order whose receipt the till's journal could not take.</summary>
[Collection(AuthCollection.Name)]
public sealed class TillResultTests(OrdersRig rig) : IClassFixture<OrdersRig>
{
    [Fact]
    public async Task ACardChargeLeftUnansweredAndDecidedPaidIsRecordedOnce()
    {
        await using var pipeline = rig.Pipeline.Start();
        await using var bridge = await LanBridgeStub.StartAsync("1357");
        await using var till = await TillRig.OpenAsync(rig, "till-u", await TillRig.PairAsync(bridge, "1357"));
        var shift = await ShiftAsync(till);
        var terminal = PosDevices.For(bridge.Port).Terminal;
        var card = till.Card!;

        // The terminal takes the charge, but no answer reaches the till: the pay page asks whether it was paid.
        terminal.LosesAnswers = true;
        await till.RingUpAsync("Tea", 7);
        await till.Checkout.ConfirmAsync(new PayChoice(0, "card", shift.Id, till.Actor.Sub));
        await PosSeat.UntilAsync(() => card.State.Value is CardChargeState.Unknown);
        terminal.LosesAnswers = false;

        card.OperatorResolves(true);
        Assert.Equal("card", (await till.PaidAsync()).Method);
        await PosSeat.UntilAsync(() => till.Checkout.State.Value.Progress is PaymentProgress.Done { ReceiptRecorded: not null });
        Assert.True(((PaymentProgress.Done)till.Checkout.State.Value.Progress).ReceiptRecorded);
        // A second answer finds nothing to decide, the charge record is closed, and the terminal charged once.
        card.OperatorResolves(true);
        await card.CheckPendingAsync(OrdersRig.LocationId);
        Assert.IsType<CardChargeState.Idle>(card.State.Value);
        Assert.Single(terminal.Charges);
    }

    [Fact]
    public async Task AGiftCardSoldWhenTheTillsJournalCannotTakeItsReceiptComesBackRefused()
    {
        await using var pipeline = rig.Pipeline.Start();
        await using var till = await TillRig.OpenAsync(rig, "till-rr");
        var shift = await ShiftAsync(till);

        // The till's journal store is gone: the receipt is not recorded, so no fiscal receipt follows and no cash is booked.
        ((IDisposable)till.TillSync.Store!).Dispose();
        var (card, sale) = await till.Controller.SellGiftCardAsync(OrdersRig.LocationId, shift.Id, 5, "cash", null, "en",
            "gcs-" + Guid.NewGuid().ToString("N"), "Gift card");

        Assert.Equal(500, card.BalanceMinor);
        Assert.Null(sale.Receipt);
        Assert.False(sale.Fiscal.Ok);
        Assert.False(sale.Fiscal.Skipped);
        Assert.False(string.IsNullOrEmpty(sale.Fiscal.Error));
        Assert.Null(sale.Shift);
    }

    private static async Task<Garvora.Pos.Money.CashShiftRecord> ShiftAsync(TillRig till) =>
        (await till.Checkout.LoadOpenShiftsAsync(OrdersRig.LocationId)).FirstOrDefault()
        ?? await till.Controller.OpenShiftAsync(OrdersRig.LocationId, 0, null, CancellationToken.None);
}
