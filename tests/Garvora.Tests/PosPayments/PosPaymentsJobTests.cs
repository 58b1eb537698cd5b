/*
 * Runs the payments commands through a whole till opened by TillRig against the rig's backend and
 * order pipeline. It covers a gift card sold, topped up and tendered, a debt taken and repaid, a
 * membership issued and seen in the customer sheet, and a payment link. It also covers an advance
 * quote, a bill split into equal parts, and a layaway with deposits, a cancellation and a final
 * payment. Most tests start the pipeline first and drain it after each write, because the till
 * reads orders and receipts back only once the pipeline has applied them. The helpers at the end
 * list an order where the till's monitor finds it, and find or open a shift.
 */
using System.Text.Json.Nodes;
using Garvora.Orders.Pay;
using Garvora.Pos.Controller;
using Garvora.Pos.Host;
using Garvora.Pos.Money;
using Garvora.Pos.Money.Advance;
using Garvora.Pos.Money.GiftCardLoad;
using Garvora.Pos.Money.Layaway;
using Garvora.Pos.Money.Membership;
using Garvora.Pos.Money.PayLink;
using Garvora.Pos.Service.FeatureCommands;
using Garvora.Pos.Taking;
using Garvora.Tests.Auth;
using Garvora.Tests.Orders;
using Garvora.Tests.PosHost;
using Garvora.Tests.PosTill;

namespace Garvora.Tests.PosPayments;

/// <summary>
/// The payments commands' jobs on the till as 030 composes it (<see cref="TillRig"/>), against the backend stand-in:
/// stored value sold and then tendered at the checkout, a guest's debt taken and repaid, a membership sold from the
/// location's plans, and a bill sent as a payment link.
/// </summary>
[Collection(AuthCollection.Name)]
public sealed class PosPaymentsJobTests(OrdersRig rig) : IClassFixture<OrdersRig>
{
    [Fact]
    public async Task AGiftCardSoldAtTheTillIsToppedUpAndPaysPartOfAnOrder()
    {
        // The pipeline is declared before the till, so using declarations dispose the till first
        // and the pipeline last.
        await using var pipeline = rig.Pipeline.Start();
        await using var till = await TillRig.OpenAsync(rig, "till-gc");
        var shift = await ShiftAsync(till);
        // The card is sold for 5 in cash, so it starts at 500 minor units; the random key keeps
        // the sale from being taken as a repeat.
        var (card, sale) = await till.Controller.SellGiftCardAsync(OrdersRig.LocationId, shift.Id, 5, "cash", null, "en",
            "gcs-" + Guid.NewGuid().ToString("N"), "Gift card");
        Assert.Equal(500, card.BalanceMinor);
        Assert.NotNull(sale.Shift);

        // giftCardLoad and giftCardBalance: the card found loadable, topped up, its balance read back.
        var mode = Assert.IsType<GiftCardLoadMode.Load>(await till.Controller.GiftCardLoadLookupAsync(OrdersRig.LocationId, card.Code!));
        // Tops the card up by 3, which the fingerprint states as 300 minor units with the same
        // tender, so the balance reaches 800.
        var loaded = await till.Controller.LoadGiftCardAsync(OrdersRig.LocationId, shift.Id, mode.Kind!, card.Code!, 3, "cash",
            PosGiftCardLoad.Fingerprint("load", card.Code!, 300, "cash"), last4 => "Gift card top-up ••" + last4);
        Assert.Equal(800, loaded.Card.BalanceMinor);
        var balance = PosFeatureCommands.Balance(await till.Controller.GiftCardLoadLookupAsync(OrdersRig.LocationId, card.Code!),
            card.Code!, PosGiftCardLoadTexts.ForLocale("en"));
        Assert.Equal(800, Assert.IsType<PosFeatureCommands.BalanceOutcome.Ok>(balance).BalanceMinor);
        // A two-digit code comes back as Blocked, not as a loadable card.
        Assert.IsType<GiftCardLoadMode.Blocked>(await till.Controller.GiftCardLoadLookupAsync(OrdersRig.LocationId, "12"));

        // giftCardRedeem: the card takes 8.00 off a 10.00 order, the rest is paid in cash.
        await till.RingUpAsync("Soup", 10);
        await till.Checkout.GiftCardLookupAsync(card.Code!, 0);
        // The suggestion matches the card's whole 8.00 balance, which is below the 10.00 due.
        Assert.Equal(8, till.Checkout.State.Value.GiftCard.Suggested);
        await till.Checkout.GiftCardApplyAsync(8, 0);
        Assert.Equal(800, Assert.Single(till.Checkout.State.Value.GiftCard.Applied).AppliedMinor);
        // Only 2 is received in cash, which is the 10.00 order less the 8.00 taken on the card.
        await till.Checkout.ConfirmAsync(new PayChoice(0, "cash", shift.Id, till.Actor.Sub, CashReceived: 2));
        Assert.True((await till.PaidAsync()).ReceiptRecorded);
    }

    [Fact]
    public async Task AnOrderPutOnAGuestsDebtIsRepaidAtTheTill()
    {
        await using var pipeline = rig.Pipeline.Start();
        await using var till = await TillRig.OpenAsync(rig, "till-debt");
        var shift = await ShiftAsync(till);
        var guest = new DebtGuest("+1 555 0100", "Ann");

        await till.RingUpAsync("Pie", 7);
        await till.Checkout.DebtOpenAsync();
        await till.Checkout.PayDebtAsync(0, shift.Id, till.Actor.Sub, guest, confirmed: false);
        await till.PaidAsync();
        var ledger = await till.Controller.LoadDebtLedgerAsync(OrdersRig.LocationId);
        // The ledger is read from the location once the paid order is through, and the guest's
        // balance, looked up by phone, is the 7 for the pie.
        Assert.Equal(7, Debts.BalanceOf(ledger, guest.Phone));

        // debtRepay: more than is owed is refused before anything is written; the debt is then paid off.
        Assert.Equal(RepayCheck.TooMuch, Debts.RepayCheckOf(9, Debts.BalanceOf(ledger, guest.Phone)));
        // Repaying exactly 7 brings the balance to 0, and the result carries both the updated
        // ledger and the shift that took the cash.
        var repaid = await till.Controller.RepayDebtAsync(OrdersRig.LocationId, shift.Id, guest, 7, "cash", "Debt repayment",
            "dr-" + Guid.NewGuid().ToString("N"), null, null, ledger, CancellationToken.None);
        Assert.Equal(0, Debts.BalanceOf(repaid.Ledger, guest.Phone));
        Assert.NotNull(repaid.Shift);
    }

    [Fact]
    public async Task AMembershipIsSoldFromTheLocationsPlansOncePerSale()
    {
        await using var till = await TillRig.OpenAsync(rig, "till-mb");
        var shift = await ShiftAsync(till);
        var owner = (await rig.Owner.Sessions.CurrentOwnerIdAsync())!;
        // Upserts a plan with ten visits at 9000 minor units straight through the memberships
        // endpoint, so the location has exactly one plan to load.
        await MoneyApi.Of(rig.Staff)(MembershipsClient.BasePath + "/plans", new JsonObject
        {
            ["userId"] = owner, ["locationId"] = OrdersRig.LocationId, ["op"] = "upsert",
            ["plan"] = new JsonObject { ["id"] = "ten", ["name"] = "Ten visits", ["kind"] = "visits",
                ["priceMinor"] = 9000, ["visitsTotal"] = 10, ["validityDays"] = 90 },
        }, CancellationToken.None);

        var plan = Assert.Single(await till.Controller.LoadMembershipPlansAsync(OrdersRig.LocationId));
        // The draft sells the plan for 8000 instead of its list price of 9000, so the receipt
        // below shows 80.
        var draft = new MembershipSaleDraft(plan.Id, plan.Name, 8000, plan.PriceMinor, "Ann", "+1 555 0177", MembershipSaleTender.Cash);
        // The fingerprint is derived from the draft, so sending the same draft again produces the
        // same key.
        var issued = await till.Controller.IssueMembershipAsync(OrdersRig.LocationId, draft, PosMembershipSale.Fingerprint(draft));
        Assert.Equal(issued.Code[^4..], issued.Last4);
        var sale = await till.Controller.RecordMembershipSaleAsync(draft, issued, "Membership: Ten visits", OrdersRig.LocationId,
            shift.Id, new ReceiptAudit(), null!, CancellationToken.None);
        Assert.Equal(80, sale.Receipt.Total);
        Assert.NotNull(sale.Shift);

        // The same draft and fingerprint come back marked as a duplicate of the first membership,
        // not as a second one.
        var again = await till.Controller.IssueMembershipAsync(OrdersRig.LocationId, draft, PosMembershipSale.Fingerprint(draft));
        Assert.True(again.Duplicate);
        Assert.Equal(issued.MembershipId, again.MembershipId);
        // A plan id the location doesn't have is refused with plan_not_found.
        var unknown = await Assert.ThrowsAsync<MembershipApiException>(() => till.Controller.IssueMembershipAsync(OrdersRig.LocationId,
            draft with { PlanId = "gone" }, "other"));
        Assert.Equal("plan_not_found", unknown.Code);

        // The guest's membership shows in the customer sheet's lookup, from what the issue made.
        Assert.True(till.Taking.NewTicket());
        till.Controller.OpenCustomer();
        // Polls until the sheet has finished loading its sources and holds at least one
        // membership.
        await PosSeat.UntilAsync(() => till.Controller.CustomerUi.Value is { LoadingSources: false, Memberships.Count: > 0 });
        // The lookup key is the guest's phone with its non-digit characters dropped, so "+1 555
        // 0177" becomes "15550177".
        var held = Assert.Single(PosCustomer.MembershipsOf(till.Controller.CustomerUi.Value.Memberships, "15550177"));
        // All ten visits remain because none has been used yet.
        Assert.Equal((issued.MembershipId, "Ten visits", issued.Last4, 10), (held.Id, held.PlanName, held.Last4, held.VisitsRemaining));
    }

    [Fact]
    public async Task ASavedBillIsSentAsAPaymentLinkThenCancelled()
    {
        await using var pipeline = rig.Pipeline.Start();
        await using var till = await TillRig.OpenAsync(rig, "till-link");
        // Places a pending order of 12 and lists it so that the till's monitor can return its
        // summary.
        var orderId = await rig.PlaceAsync("pending", ("l1", "Soup", 12, false));
        var order = await ListedAsync(till, orderId, 12);

        // Creates the link for delivery by email with a random key; the result must be Ok, and the
        // link must be active and then report as active when its status is read.
        var created = Assert.IsType<PayLinkCall.Ok>(await till.Controller.PayLinkCreateAsync(order, "email", "ann@example.com", "", "en",
            "https://shop.example/o/" + orderId, "pl-" + Guid.NewGuid().ToString("N")));
        Assert.Equal(PosPayLink.Active, created.View.State);
        Assert.Equal(PosPayLink.Active, Assert.IsType<PayLinkCall.Ok>(await till.Controller.PayLinkStatusAsync(order)).View.State);
        Assert.Equal("cancelled", Assert.IsType<PayLinkCall.Ok>(await till.Controller.PayLinkCancelAsync(order)).View.State);
    }

    [Fact]
    public async Task APrepaymentIsQuotedWithTheFiscalRegistersPaymentSigns()
    {
        await using var pipeline = rig.Pipeline.Start();
        await using var till = await TillRig.OpenAsync(rig, "till-adv");
        var order = await ListedAsync(till, await rig.PlaceAsync("pending", ("a1", "Cake", 25, false)), 25);

        // The caps come from the register's fiscal.status over the cloud relay.
        var prepared = await till.Controller.PrepareAdvanceAsync(order);
        Assert.Equal(AdvanceBlock.None, prepared.Block);
        // Nothing has been paid on the 25 order, so all 25 remains, and the caps show that the
        // register takes payment method signs.
        Assert.Equal((25d, true), (prepared.Quote!.Remaining, prepared.Quote.Caps!.PaymentMethodSign));
    }

    [Fact]
    public async Task ASavedBillIsPaidInEqualPartsUntilTheLastPartIsTheRest()
    {
        await using var pipeline = rig.Pipeline.Start();
        await using var till = await TillRig.OpenAsync(rig, "till-eq");
        var shift = await ShiftAsync(till);
        var order = await ListedAsync(till, await rig.PlaceAsync("pending", ("e1", "Steak", 20, false), ("e2", "Wine", 10, false)), 30);

        // Splitting the 30 bill into 2 parts makes the first part 15.
        var first = Assert.IsType<EqualPartQuote.Ready>(await till.Controller.EqualPartQuoteAsync(order, 2, "This part"));
        Assert.Equal(15, first.Plan.Total);
        var paid = await till.Controller.PayEqualPartAsync(order, first, "cash", "p1", shift.Id, till.Actor.Sub, new ReceiptAudit());
        Assert.Equal(15, Assert.IsType<GuestPartOutcome.Done>(paid).Plan.Total);
        // The drain lets the till see the paid part before it quotes again.
        await rig.Pipeline.DrainAsync();
        // With 15 of the 30 paid and one part left, the quote is the whole remainder rather than
        // another equal part.
        Assert.IsType<EqualPartQuote.WholeRemainder>(await till.Controller.EqualPartQuoteAsync(order, 2, "This part"));
    }

    [Fact]
    public async Task ABillPutOnLayawayTakesDepositsUntilItIsCancelledWithThemRefunded()
    {
        await using var pipeline = rig.Pipeline.Start();
        await using var till = await TillRig.OpenAsync(rig, "till-lay");
        var shift = await ShiftAsync(till);
        var order = await ListedAsync(till, await rig.PlaceAsync("pending", ("y1", "Lamp", 40, false)), 40);
        // Today's local day is the base from which the due date of seven days out is counted.
        var today = PosLayaways.LocalDay(DateTimeOffset.Now);
        var state = (await till.Controller.PrepareLayawayAsync(order, ru: false)).State!;
        // A deposit of 4000 minor units on a 40 order is the whole total, and it is refused as too
        // much.
        Assert.Equal(LayawayError.DepositTooMuch, PosLayaways.ValidateDraft("Ann", PosLayaways.AddDays(today, 7), 4000, state.Money.TotalMinor, today));

        var layaway = PosLayaways.New(PosLayaways.AddDays(today, 7), "Ann", null, null, "Nina", DateTimeOffset.UtcNow.ToString("o"));
        // Pays 1000 minor units, which is 10, in cash. The op id is built from the order id and
        // deposit number 1, and created: true makes this deposit open the layaway.
        var first = await till.Controller.LayawayDepositAsync("cash", 1000, state, PosLayaways.NewOpId(order.OrderId, 1), "Deposit",
            shift.Id, new ReceiptAudit(), null, layaway, "Layaway deposit", created: true);
        // If the deposit did not signal, its error text becomes the assertion message.
        Assert.True(first.Signalled, first.Error);
        await rig.Pipeline.DrainAsync();

        // The state is prepared again after the drain so that it reflects the recorded deposit.
        state = (await till.Controller.PrepareLayawayAsync(order, ru: false)).State!;
        Assert.Equal(1000, state.Money.PaidMinor);
        var cancelled = await till.Controller.LayawayCancelAsync(state, shift.Id, "changed mind", "Deposit", "Layaway cancelled",
            new ReceiptAudit(), null);
        Assert.True(cancelled.Cancelled);
        // Cancelling hands back the whole 1000 deposit in cash.
        Assert.Equal(1000, cancelled.CashMinor);
    }

    [Fact]
    public async Task ALayawayPaidInFullIsClosedWithItsDepositOffset()
    {
        await using var pipeline = rig.Pipeline.Start();
        await using var till = await TillRig.OpenAsync(rig, "till-lay-pay");
        var shift = await ShiftAsync(till);
        var orderId = await rig.PlaceAsync("pending", ("y1", "Lamp", 40, false));
        var order = await ListedAsync(till, orderId, 40);
        var state = (await till.Controller.PrepareLayawayAsync(order, ru: false)).State!;
        var layaway = PosLayaways.New(PosLayaways.AddDays(PosLayaways.LocalDay(DateTimeOffset.Now), 7), "Ann", null, null, "Nina",
            DateTimeOffset.UtcNow.ToString("o"));
        var deposit = await till.Controller.LayawayDepositAsync("cash", 1000, state, PosLayaways.NewOpId(orderId, 1), "Deposit",
            shift.Id, new ReceiptAudit(), null, layaway, "Layaway deposit", created: true);
        Assert.True(deposit.Signalled, deposit.Error);
        await rig.Pipeline.DrainAsync();

        till.OpenDetail(order);
        // Polls until the detail view shows this order with an active layaway on its posPayment,
        // because the pay quote below reads it from there.
        await PosSeat.UntilAsync(() => string.Equals(till.Monitor.Detail.Order?.OrderId, orderId, StringComparison.OrdinalIgnoreCase)
            && till.Monitor.Detail.Order?.PosPayment is { } paid && PosLayaways.Of(paid) is { Active: true });
        // The pay page asks what remains after the deposit.
        Assert.Equal(30, till.Controller.PayQuote(order, "cash", 0)!.Due);
        var stages = new List<PayStage>();
        // Every stage the pay flow reports is collected, and one of them must be a recorded
        // receipt.
        await till.Controller.PayOrderAsync(new PosPayRequest(order, 0, "cash", shift.Id, till.Actor.Sub, new ReceiptAudit(), CashReceived: 30),
            stages.Add);
        Assert.Contains(new PayStage.Receipt(true), stages);
        await rig.Pipeline.DrainAsync();

        var canon = await rig.Orders.FetchOrderCanonAsync(OrdersRig.Domain, orderId);
        // Once the pipeline is drained, the stored order shows the layaway as completed.
        Assert.Equal(LayawayStatus.Completed, (string?)canon["posPayment"]?["layaway"]?["status"]);
        // The deposit and the cash paid at the close make up the order's total.
        Assert.Equal([(PosLayaways.Tender, 10d), ("cash", 30d)], ((JsonArray)canon["posPayment"]!["payments"]!).OfType<JsonObject>()
            .Select(p => ((string?)p["mode"], (double)p["amount"]!)));
    }

    /// <summary>The owner's order aggregate listing the order (as the cloud keeps it), read by the till's monitor.</summary>
    private async Task<Garvora.Core.Models.OrderSummary> ListedAsync(TillRig till, string orderId, double total)
    {
        var owner = (await rig.Owner.Sessions.CurrentOwnerIdAsync())!;
        // Overwrites the owner's orders file with a single entry for this order, under the short
        // keys o, lo, st and t and with its number fixed at 12. Any order this helper wrote
        // earlier drops out of the file.
        await rig.Owner.Storage.UploadTextAsync(rig.Brand.DataBucket, $"users/{owner}/orders.user.json", new JsonObject
        {
            [orderId] = new JsonObject { ["o"] = "12", ["lo"] = OrdersRig.LocationId, ["st"] = "pending", ["t"] = total },
        }.ToJsonString());
        await till.Monitor.RefreshAsync();
        // Single throws unless the refreshed monitor lists exactly one order with this id.
        return till.Monitor.Orders.Orders.Single(o => o.OrderId == orderId);
    }

    /// <summary>The location's open shift (the class's tests share the owner's one), opened when there is none.</summary>
    private static async Task<Garvora.Pos.Money.CashShiftRecord> ShiftAsync(TillRig till) =>
        (await till.Checkout.LoadOpenShiftsAsync(OrdersRig.LocationId)).FirstOrDefault()
        ?? await till.Controller.OpenShiftAsync(OrdersRig.LocationId, 0, null, CancellationToken.None);
}
