using System.Text.Json.Nodes;
using Garvora.Pos.Host;
using Garvora.Pos.Money.PaymentAdjust;
using Garvora.Tests.Auth;
using Garvora.Tests.Orders;
using Garvora.Tests.PosTill;

namespace Garvora.Tests.PosPayments;

/// <summary>
/// paymentAdjust on the till as 030 composes it (<see cref="TillRig"/>): a paid sale's receipt picked from the
/// location's receipts, its order read, the move judged (<see cref="PosPaymentAdjust.Evaluate"/>), run
/// (<see cref="PosPaymentAdjustRun.RunAsync"/>: the op sent and confirmed on the order's re-read) and mirrored as the
/// sale's correction receipt, as PosPaymentAdjustSheet runs it.
/// </summary>
[Collection(AuthCollection.Name)]
public sealed class PaymentAdjustJobTests(OrdersRig rig) : IClassFixture<OrdersRig>
{
    private static readonly JsonObject Settings = new() { ["enabled"] = true, ["pin"] = "withoutRight" };

    [Fact]
    public async Task APaidOrdersCardPaymentIsMovedToOtherWithItsCorrectionReceipt()
    {
        await using var pipeline = rig.Pipeline.Start();
        await using var till = await TillRig.OpenAsync(rig, "till-adj");
        var shift = (await till.Checkout.LoadOpenShiftsAsync(OrdersRig.LocationId)).FirstOrDefault()
            ?? await till.Controller.OpenShiftAsync(OrdersRig.LocationId, 0, null, CancellationToken.None);
        var paying = await till.RingUpAsync("Soup", 10);
        await till.Checkout.ConfirmManualCardAsync(new PayChoice(0, "card", shift.Id, till.Actor.Sub));
        Assert.True((await till.PaidAsync()).ReceiptRecorded);
        var orderId = paying.Order.OrderId;
        // The sale as the cashier finds it by its receipt number.
        Garvora.Pos.Money.Receipt? receipt = null;
        for (var n = 1; receipt is null && n < 50; n++)
            receipt = (await till.Controller.NetworkLookupAsync("elsewhere", n.ToString(System.Globalization.CultureInfo.InvariantCulture),
                [OrdersRig.LocationId], true)).Matches.Select(m => m.Receipt).FirstOrDefault(r => r.OrderId == orderId);
        Assert.NotNull(receipt);
        await rig.Pipeline.DrainAsync();

        var (given, _) = await GivenAsync(till, orderId, shift.Id);
        Assert.Equal(PosPaymentAdjust.Refusals.Amount,
            PosPaymentAdjust.Evaluate(given, new AdjustInput("card", "other", 11, "cashier_error")).Refusal);
        var verdict = PosPaymentAdjust.Evaluate(given, new AdjustInput("card", "other", 4, "cashier_error"));
        Assert.True(verdict.Ok, verdict.Refusal);

        var opId = "adj-" + Guid.NewGuid().ToString("N");
        var attempt = new PaymentAdjustAttempt(opId, orderId, verdict, "cashier_error", verdict.Shift!.Target, false,
            new AdjustPair([], 0, "no fiscal pair"));
        var ports = new PaymentAdjustPorts(
            async (id, ct) => (await till.Controller.PaymentAdjustOrderAsync(OrdersRig.LocationId, id, ct))!,
            (id, op, ct) => till.Controller.PaymentAdjustSendAsync(OrdersRig.LocationId, id, op, ct));
        Assert.Equal(PaymentAdjustStage.Done, await PosPaymentAdjustRun.RunAsync(attempt, ports));
        Assert.True(await till.Controller.PaymentAdjustMirrorAsync(
            PosPaymentAdjust.ReceiptMirrorBody(OrdersRig.LocationId, opId, receipt.Id, verdict)));

        // The order now reads 6 left on card, and the sale's receipt carries the move.
        var (_, after) = await GivenAsync(till, orderId, shift.Id);
        Assert.Equal(6, PosPaymentAdjust.Left(after.Tenders, after.Adjustments, "card"));
        Assert.Equal([("card", 6d), ("other", 4d)],
            PosPaymentAdjust.ReceiptTendersNow(await SaleAsync(till, receipt.Id)).Select(t => (t.Method, t.Amount)));
    }

    /// <summary>The location's sale found by its id as the till's receipt lookup finds it.</summary>
    private static async Task<Garvora.Pos.Money.Receipt> SaleAsync(TillRig till, string query) => Assert.Single(
        (await till.Controller.NetworkLookupAsync("elsewhere", query, [OrdersRig.LocationId], true)).Matches).Receipt;

    /// <summary>What the sheet judges the move against: the location's settings, the day, the order as read now.</summary>
    private static async Task<(AdjustGiven Given, AdjustOrder Order)> GivenAsync(TillRig till, string orderId, string shiftId)
    {
        var canon = await till.Controller.PaymentAdjustOrderAsync(OrdersRig.LocationId, orderId) ?? throw new Xunit.Sdk.XunitException("order unread");
        var order = PosPaymentAdjust.OrderOf(canon, shiftId, iso => (iso ?? "")[..Math.Min(10, (iso ?? "").Length)]);
        return (new AdjustGiven
        {
            Country = "GE", Today = DateTime.UtcNow.ToString("yyyy-MM-dd"), CurrentShiftId = shiftId, Settings = Settings,
            Operator = new AdjustOperator(till.Actor.Sub, true), Order = order,
        }, order);
    }
}
