/*
 * Checks the refusal rules of each Money sub-folder as direct calls, with no rig, storage or
 * network. The rules covered are advances, staff meals, the fiscal-first gate, free prices, gift
 * receipts, membership sales and network refunds. Sale builds one recorded card receipt that tests
 * vary with `with` or its parameters. The last test drives the no-receipt refund flow, using a
 * TaskCompletionSource as the senior's answer so the flow can be checked while its submit is held.
 */
using System.Text.Json.Nodes;
using Garvora.Pos.Money;
using Garvora.Pos.Money.Advance;
using Garvora.Pos.Money.Comp;
using Garvora.Pos.Money.FiscalFirst;
using Garvora.Pos.Money.FreePrice;
using Garvora.Pos.Money.GiftReceipt;
using Garvora.Pos.Money.Membership;
using Garvora.Pos.Money.NetworkReturn;
using Garvora.Pos.Money.PaymentAdjust;
using Garvora.Pos.Money.StoreCredit;
using Garvora.Pos.Scan;

namespace Garvora.Tests.PosMoney;

/// <summary>Each Money sub-folder's command rule where it refuses.</summary>
public sealed class PosMoneyRulesTests
{
    /// <summary>
    /// A recorded 12 EUR card sale with order ord-1; callers change its type, order or terminal
    /// transaction.
    /// </summary>
    private static Receipt Sale(string type = "sale", string? orderId = "ord-1", string? terminalTx = null) => new()
    {
        Id = "rcp-1", Number = 7, Type = type, LocationId = "loc-1", OrderId = orderId, Cashier = new CashierRef("sub-1"),
        IssuedAt = "2026-12-14T10:00:00.000Z", Date = "2026-12-14", Total = 12, PayMethod = "card", Currency = "EUR",
        TerminalTransactionId = terminalTx,
    };

    [Fact]
    public void AnAdvanceWaitsForASavedOrderAndNeverExceedsWhatIsDue()
    {
        // An unsaved order blocks an advance even when online with lines and an open shift.
        Assert.Equal(AdvanceBlock.NotSaved, PosAdvances.PreBlock(hasLines: true, saved: false, online: true, shiftOpen: true));
        Assert.Equal(AdvanceBlock.NoShift, PosAdvances.PreBlock(hasLines: true, saved: true, online: true, shiftOpen: false));
        // 50.01 against 50 due is too much while 50 passes, so the amount may equal what is due.
        Assert.Equal(AdvanceAmountCheck.TooMuch, PosAdvances.Check(50.01, 50));
        Assert.Equal(AdvanceAmountCheck.Ok, PosAdvances.Check(50, 50));
    }

    [Fact]
    public void AStaffMealOverTheAllowanceNeedsAManagerAndAPaidBillRefusesIt()
    {
        // A staff meal flagged as over the allowance.
        var over = new StaffMealDraft("staff", "sub-2", "Bo", OverLimit: true);
        Assert.True(PosStaffMeal.NeedsApproval(over, manager: false, perm: null));
        // With no permissions given, the manager flag alone decides whether approval is needed.
        Assert.False(PosStaffMeal.NeedsApproval(over, manager: true, perm: null));
        // A guest meal with no note is refused until a note is given.
        Assert.Equal(StaffMealProblem.NoteRequired, PosStaffMeal.Problem(new StaffMealDraft("guest")));
        // A posPayment with one partial of 500 minor units counts as already paid, so a staff meal
        // is blocked.
        var paid = new JsonObject { ["posPayment"] = new JsonObject { ["partials"] = new JsonArray(new JsonObject { ["amountMinor"] = 500 }) } };
        Assert.Equal(StaffMealBlock.Paid, PosStaffMeal.Block("dine_in", paid, savedOrder: true));
    }

    [Fact]
    public void FiscalFirstRunsOnlyForACateringBusinessInRussia()
    {
        var on = new JsonObject { ["enabled"] = true };
        // Empty settings give feature.off even for a Russian cafe; enabled settings move the
        // refusal on to country, then to business kind.
        Assert.Equal("feature.off", PosFiscalFirst.Gate("RU", "cafe", true, new JsonObject()));
        Assert.Equal("feature.country", PosFiscalFirst.Gate("DE", "cafe", true, on));
        Assert.Equal("fiscal_first.not_catering", PosFiscalFirst.Gate("RU", "shop", true, on));
        // Null means nothing refuses: Russia, a catering kind and the feature enabled.
        Assert.Null(PosFiscalFirst.Gate("RU", "cafe", true, on));
    }

    [Fact]
    public void AFreePriceIsRefusedOnAWeighedOrDiscountedLine()
    {
        Assert.Equal(PosFreePrice.Refusals.Weighted, PosFreePrice.LineRefusal(new PriceLineState { LineId = "l1", Weighted = true }));
        Assert.Equal(PosFreePrice.Refusals.Discounted, PosFreePrice.LineRefusal(new PriceLineState { LineId = "l2", Discounted = true }));
        // A line that is neither weighed nor discounted takes a free price.
        Assert.Null(PosFreePrice.LineRefusal(new PriceLineState { LineId = "l3", ItemPrice = 4 }));
    }

    [Fact]
    public void AGiftReceiptIsPrintedOnlyForARecordedSale()
    {
        Assert.NotNull(PosGiftReceipt.Code(Sale()));
        Assert.False(PosGiftReceipt.Allowed(Sale(type: "refund")));
        // A pending sale yields no gift code even though its type is sale.
        Assert.Null(PosGiftReceipt.Code(Sale() with { Pending = true }));
    }

    [Fact]
    public void APrintedGiftReceiptShowsHalfAUnitAsItsCouponPageDoes()
    {
        // Half a unit of cheese, to check that fractional quantities print as they stand.
        var sale = Sale() with { Items = [new ReceiptItem { Idx = 0, Name = "Cheese", Qty = 0.5 }] };
        var labels = new GiftReceiptPrintLabels("Gift", "Exchange", "No.", "Date", "Until", "Code", "", "");
        var data = new GiftReceiptPrintData(GiftReceiptKind.Gift, "", sale, PosGiftReceipt.Lines(sale, null), null, labels, "");
        // The HTML page writes the quantity after the cross, the printed document before the name.
        Assert.Contains("× 0.5", PosGiftReceipt.Html(data, null));
        Assert.Contains(PosGiftReceipt.Document(data)!.Lines, l => l.Left == "0.5× Cheese");
    }

    [Fact]
    public void AMembershipSaleRefusesASplitThatIsNotPartCashAndAPlanInAnotherCurrency()
    {
        // A split of 5000 on a 5000 plan leaves no cash part and is refused; 2000 of 5000 leaves
        // 3000.
        Assert.Null(PosMembershipSale.Split(MembershipSaleTender.Split(5000), 5000));
        Assert.Equal(new MembershipSaleSplit(2000, 3000), PosMembershipSale.Split(MembershipSaleTender.Split(2000), 5000));
        var plans = new[] { new MembershipPlan("p1", "Gym", "visits", "EUR", 5000), new MembershipPlan("p2", "Spa", "visits", "USD", 7000) };
        // The till's currency matches the plan's whatever its case; the USD plan is dropped.
        Assert.Equal(["p1"], PosMembershipSale.Sellable(plans, "eur").Select(p => p.Id));
    }

    [Fact]
    public void ANetworkRefundIsRefusedForATerminalCardSaleOrAnotherCurrency()
    {
        // A sale with a terminal transaction refuses a network card refund, a USD refund of a EUR
        // sale is refused for currency, and going offline refuses it too.
        Assert.Equal(NetworkRefundBlock.Terminal, PosNetworkReturn.Block(true, Sale(terminalTx: "tx-9"), ReceiptPayMethod.Card, "EUR"));
        Assert.Equal(NetworkRefundBlock.Currency, PosNetworkReturn.Block(true, Sale(), ReceiptPayMethod.Cash, "USD"));
        Assert.Equal(NetworkRefundBlock.Offline, PosNetworkReturn.Block(false, Sale(), ReceiptPayMethod.Cash, "EUR"));
    }

    [Fact]
    public async Task ARefundWithoutAReceiptIsHeldWhileASeniorApprovesItAndFreedWhenTheyCancel()
    {
        // The senior's answer arrives only when this completes; asked counts the approval requests
        // made.
        var senior = new TaskCompletionSource<ReceiptApproval?>();
        var asked = 0;
        // Submit throws, so any refund sent on without an approval fails the test.
        var flow = new RefundNoReceiptFlow(new RefundNoReceiptPorts
        {
            LocationId = () => "loc-1", Currency = () => "EUR", Locale = () => "en", StationMode = () => false, Online = () => true,
            OpenShiftId = () => "cs-1", Permissions = () => PosPermissions.Of("waiter", null), PermissionsOfRole = role => PosPermissions.Of(role, null),
            Country = () => "DE", Menu = () => [], Inventory = _ => Task.FromResult<InventoryIndex?>(null),
            RequestApproval = _ => { asked++; return senior.Task; },
            BuildAudit = approval => new ReceiptAudit { Approval = approval },
            Submit = (_, _, _) => throw new InvalidOperationException("sent without an approval"),
            NewOpBase = () => "op-1",
        });
        flow.Open();
        flow.Edit(f => f with { Lines = [new NoReceiptLine("k1", "Scarf", "1", "7.5")], Reason = "no receipt kept" });

        // Held on the senior's approval, so this task stays pending.
        var submit = flow.SubmitAsync();
        // The flow cannot close while a refund is held.
        Assert.False(flow.Close());
        flow.Edit(f => f with { Lines = [] });
        var again = flow.SubmitAsync();
        // The second submit neither asks again nor leaves the flow able to submit.
        Assert.Equal((1, false), (asked, flow.CanSubmit));

        // A null answer is the senior cancelling, which lets both held submits finish.
        senior.SetResult(null);
        await Task.WhenAll(submit, again);
        // The edit made while held left the form's one line in place, and the flow now closes.
        Assert.Single(flow.State.Value.Form!.Lines);
        Assert.True(flow.Close());
    }
}
