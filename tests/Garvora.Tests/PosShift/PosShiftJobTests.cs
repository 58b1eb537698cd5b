/*
 * Runs the till's shift, cash, staff, receipt and manager-assist commands through
 * PosController.PosTill and the money and staff clients, which all post over the rig's signed
 * staff calls. Each test opens its own till under a distinct id and seeds what it needs, such as
 * suppliers, PINs, clock-ins and receipts, through the same backend, so data written early in a
 * test is what its later calls find. Several tests check that a repeated call is recognized: a
 * payment posted twice, a receipt send reused under the same op id, an assist call inside its
 * cooldown.
 */
using System.Text.Json.Nodes;
using Garvora.Orders.Data;
using Garvora.Orders.Pay;
using Garvora.Orders.Shift;
using Garvora.Pos.ManagerAssist;
using Garvora.Pos.Money;
using Garvora.Pos.Money.NetworkReturn;
using Garvora.Pos.TimeClock;
using Garvora.Tests.Auth;
using Garvora.Tests.Orders;

namespace Garvora.Tests.PosShift;

/// <summary>The till's shift, cash, staff and receipt commands as their sheets run them: the controller of
/// <see cref="PosController.PosTill"/> and the part's clients over the owner's signed staff calls to the backend stand-in.</summary>
[Collection(AuthCollection.Name)]
public sealed class PosShiftJobTests(OrdersRig rig) : IClassFixture<OrdersRig>
{
    /// <summary>
    /// Taken from the rig, so shifts, receipts and lookups all use the location it prepared.
    /// </summary>
    private const string LocationId = OrdersRig.LocationId;

    /// <summary>
    /// The staff POST delegate typed as MoneyPost, so it can be handed to the money clients and
    /// used for raw admin calls.
    /// </summary>
    private MoneyPost Post => rig.Staff.PostAsync;

    /// <summary>
    /// Saves a counterparty with the given roles through the CRM endpoint and returns the new id
    /// from item.id; the roles decide whether a payment to it is accepted further down.
    /// </summary>
    private async Task<string> SupplierAsync(string name, params string[] roles) =>
        (string)(await Post("/admin/crm/counterparties/save",
            new JsonObject { ["displayName"] = name, ["roles"] = new JsonArray([.. roles.Select(r => (JsonNode?)r)]) }, default))["item"]!["id"]!;

    [Fact]
    public async Task ACashPayOutToASupplierIsRecordedOnTheShiftAndItsPaymentClaimedOnce()
    {
        await using var till = await PosController.PosTill.OpenAsync(rig, "till-s1");
        // Opens a shift with 100 in the drawer and no count taken.
        var shift = await till.Controller.OpenShiftAsync(LocationId, 100, count: null);
        await SupplierAsync("Dairy Farm", "supplier");
        var suppliers = new SupplierPayablesClient(Post);
        // The search term "dairy" finds the supplier saved as "Dairy Farm".
        var card = Assert.Single(await suppliers.SearchAsync(LocationId, "dairy"));

        var payout = new SupplierPayout(card.Name, SupplierId: card.Id);
        // The op id "op-milk" identifies this movement; the payout ties it to the supplier card.
        var moved = await till.Controller.AddShiftMovementAsync(LocationId, shift.Id, CashMovementType.PayOut, 40, "milk",
            "op-milk", default, payout);
        var movement = Assert.Single(moved.Movements);
        Assert.Equal(("pay_out", 40d), (movement.Type, movement.Amount));
        // PaymentFor turns the movement, with the payout applied, into a payment in minor units:
        // 40 becomes 4000.
        var payment = SupplierPayables.PaymentFor(payout.ApplyTo(movement), "milk")!;
        Assert.Equal((card.Id, 4000L), (payment.CounterpartyId, payment.AmountMinor));
        Assert.Equal(PayableOutcome.Posted, await suppliers.PostPaymentAsync(LocationId, payment));
        // Posting the same payment again is recognized as a Duplicate rather than booked twice.
        Assert.Equal(PayableOutcome.Duplicate, await suppliers.PostPaymentAsync(LocationId, payment));

        // A counterparty that is no supplier is refused its claim.
        var bank = await SupplierAsync("City Bank", "bank");
        // A new PaymentRef keeps the claim from being taken as a duplicate, so the refusal comes
        // from the bank-only role.
        Assert.Equal(PayableOutcome.NotSupplier, await suppliers.PostPaymentAsync(LocationId, payment with { CounterpartyId = bank, PaymentRef = "POS x" }));
    }

    [Fact]
    public async Task AStaffPinOrBadgeMakesItsHolderTheActiveCashier()
    {
        await using var till = await PosController.PosTill.OpenAsync(rig, "till-s2");
        // The back office sets a colleague's PIN and another's badge over the staff PIN client.
        var pins = new StaffPinClient(rig.Staff.PostAsync, rig.Staff.PutAsync);
        await pins.SetPinAsync("emp-lena", "4821", null);

        // A PIN nobody holds verifies to null.
        Assert.Null(await till.Controller.VerifyPinAsync("1111"));
        var op = await till.Controller.VerifyPinAsync("4821");
        // The verified operator becomes active; its Sub is the employee whose PIN was set.
        till.Controller.SetActiveOperator(op);
        Assert.Equal("emp-lena", till.Controller.ActiveOperator.Value?.Sub);

        // A badge set for a colleague opens the till as them.
        await pins.SetBadgeAsync("emp-omar", "B-0042", null);
        // Verifying a badge replaces the active operator with the badge's holder.
        till.Controller.SetActiveOperator(await till.Controller.VerifyBadgeAsync("B-0042"));
        Assert.Equal("emp-omar", till.Controller.ActiveOperator.Value?.Sub);
    }

    [Fact]
    public async Task AStaffPinNamesItsHolderAndTheRoleTheStaffIndexHolds()
    {
        await using var till = await PosController.PosTill.OpenAsync(rig, "till-s5");
        // Creates a manager without a login and keeps the sub the backend returns.
        var lena = (string)(await Post("/admin/staff", new JsonObject
        {
            ["name"] = "Lena", ["email"] = "lena@example.com", ["role"] = "manager", ["hasLogin"] = false,
        }, default))["employee"]!["sub"]!;
        await rig.Staff.PutAsync("/admin/staff/pin", new JsonObject { ["targetSub"] = lena, ["pin"] = "5931" });

        // Verification returns the sub, name and role recorded for the employee.
        var op = (await till.Controller.VerifyPinAsync("5931"))!;
        Assert.Equal((lena, "Lena", "manager"), (op.Sub, op.Name, op.Role));
        // The manager's rights let the PIN approve what the free-price gate asks a senior for.
        Assert.True(PosPermissions.Of(op.Role, null).CanApprove);
    }

    [Fact]
    public async Task TheCashierSwitchedInByPinDeclaresTheCashTipsOfTheirOwnShiftAtTheTill()
    {
        await using var till = await PosController.PosTill.OpenAsync(rig, "till-s4");
        // The employee gets a PIN so the till can switch to them.
        await rig.Staff.PutAsync("/admin/staff/pin", new JsonObject { ["targetSub"] = "emp-mia", ["pin"] = "7315" });
        var clock = new PosTimeClockClient(Post, rig.Staff.GetAsync);
        // Today's local date, formatted invariantly so the digits never depend on the machine's
        // culture.
        var today = DateTimeOffset.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        // Clocking in opens the shift that FindShiftAsync later finds for this employee today.
        Assert.True((await clock.ClockAsync(ClockAction.In, today, employeeSub: "emp-mia")).Ok);
        till.Controller.SetActiveOperator(await till.Controller.VerifyPinAsync("7315"));

        // As the tips sheet declares: the shift of the operator the PIN switched in, sent with the till's session.
        var shift = await ShiftTips.FindShiftAsync(rig.Staff, LocationId, till.Controller.ActiveOperator.Value!.Sub, DateTimeOffset.Now);
        // Null would mean the switched-in operator has no shift at this location today.
        Assert.NotNull(shift);
        // ParseMinor reads "12,50" with a decimal comma as 1250 minor units.
        var declared = await ShiftTips.DeclareAsync(rig.Staff, shift, ShiftTips.ParseMinor("12,50")!.Value);
        Assert.Equal(1250, declared!.DeclaredCashMinor);

        // A colleague's own session may not declare it.
        var owner = (await rig.Owner.Sessions.CurrentOwnerIdAsync())!;
        // Claims for another cashier of the same owner, not the shift's employee.
        var claims = new JsonObject { ["sub"] = "emp-tom", ["custom:ownerId"] = owner, ["custom:role"] = "cashier" };
        // The claims go base64url-encoded, with padding trimmed and + and / replaced, between
        // fixed first and last parts.
        var token = "e30." + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(claims.ToJsonString())).TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".x";
        // A StaffApi with a fixed base address and the built token, so its requests carry the
        // colleague's sub.
        var colleague = new StaffApi(rig.Owner.Http, _ => Task.FromResult(rig.Brand.ApiBase), _ => Task.FromResult(token));
        var refused = await Assert.ThrowsAsync<StaffApiException>(() => ShiftTips.DeclareAsync(colleague, shift, 500));
        // FailureOf maps the refused call's status and error code to Forbidden.
        Assert.Equal(TipDeclareFailure.Forbidden, ShiftTips.FailureOf(refused.Status, refused.ErrorCode));
    }

    [Fact]
    public async Task AReceiptCopyIsSentByEmailAndTextUpToTheChannelsLimit()
    {
        // A cash receipt for one tea at 3 gives the sends a sale id to work on.
        var sale = await new ReceiptsClient(Post).RecordReceiptAsync(new RecordReceiptInput
        {
            LocationId = LocationId, OrderId = "ord-send", Currency = "EUR", PayMethod = ReceiptPayMethod.Cash,
            Items = [new ReceiptItemInput("it-tea", "Tea", "", 1, 3, 3)], Subtotal = 3, Total = 3, Received = 3,
        });
        var send = new ReceiptSendClient(Post);

        var mailed = await send.SendAsync(LocationId, sale.Id, ReceiptSendChannel.Email, "ana@mail.com", "en", "op-mail");
        // The address comes back masked to its first letter, with one send counted and no replay.
        Assert.Equal(("a***@mail.com", 1, false), (mailed.ToMasked, mailed.Sent, mailed.Replay));
        // The same op id again is flagged as a replay.
        Assert.True((await send.SendAsync(LocationId, sale.Id, ReceiptSendChannel.Email, "ana@mail.com", "en", "op-mail")).Replay);

        // Each SMS gets a new op id so none counts as a replay, using up exactly SendMax sends.
        for (var i = 0; i < ReceiptSendRules.SendMax(ReceiptSendChannel.Sms); i++)
            await send.SendAsync(LocationId, sale.Id, ReceiptSendChannel.Sms, "+995555010203", "en", "op-sms" + i);
        // One send past the channel's limit fails with SendLimit.
        var limit = await Assert.ThrowsAsync<ReceiptSendFailure>(() =>
            send.SendAsync(LocationId, sale.Id, ReceiptSendChannel.Sms, "+995555010203", "en", "op-sms-last"));
        Assert.Equal(ReceiptSendError.SendLimit, limit.Reason);
    }

    [Fact]
    public async Task ACashierCallsTheManagerInTheWorkChatOnceAMinute()
    {
        var owner = (await rig.Owner.Sessions.CurrentOwnerIdAsync())!;
        // The owner's own assist client, calling over the owner's staff calls.
        var ownerAssist = new ManagerAssistClient(new AssistPorts(rig.Staff.GetAsync, rig.Staff.PostAsync), () => true);
        // Alone in the work chat, the owner has nobody to call.
        Assert.Equal(AssistOutcomeKind.Nobody, (await ownerAssist.CallAsync(LocationId, "Till 1", null, "{name} at {place}")).Kind);

        // A cashier of the owner's, signed in on the user pool on a till of its own.
        var kim = await rig.Auth.StaffAsync("kim@example.com", owner, "cashier");
        // The cashier's StaffApi sends the cashier's current id token, or an empty one when there
        // is none.
        var cashier = new StaffApi(kim.Http, _ => Task.FromResult(rig.Brand.ApiBase), async ct => await kim.Sessions.CurrentIdTokenAsync(ct) ?? "");
        var assist = new ManagerAssistClient(new AssistPorts(cashier.GetAsync, cashier.PostAsync), () => true);

        var called = await assist.CallAsync(LocationId, "Till 1", null, "{name} at {place}");
        // The cashier's call goes out and reaches exactly one recipient.
        Assert.Equal((AssistOutcomeKind.Sent, 1), (called.Kind, called.Called));
        // Calling again at once falls inside the cooldown.
        Assert.Equal(AssistOutcomeKind.Cooldown, (await assist.CallAsync(LocationId, "Till 1", null, "{name} at {place}")).Kind);
    }

    [Fact]
    public async Task APurchaseAtAnotherLocationIsFoundByItsNumberAndRefundedHere()
    {
        await using var till = await PosController.PosTill.OpenAsync(rig, "till-s3");
        // The sale is made at loc-2: two mugs at 8, total 16.
        var sale = await new ReceiptsClient(Post).RecordReceiptAsync(new RecordReceiptInput
        {
            LocationId = "loc-2", OrderId = "ord-net", Currency = "EUR", PayMethod = ReceiptPayMethod.Cash,
            Items = [new ReceiptItemInput("it-mug", "Mug", "", 2, 8, 16)], Subtotal = 16, Total = 16, Received = 16,
        });
        // The receipt number as an invariant string, the form the lookup takes.
        var number = sale.Number.ToString(System.Globalization.CultureInfo.InvariantCulture);

        // Searching loc-2 while online finds one match whose first line still has 2 units left.
        var match = Assert.Single((await till.Controller.NetworkLookupAsync(LocationId, number, ["loc-2"], true)).Matches);
        Assert.Equal(("loc-2", sale.Id, 2d), (match.LocationId, match.Receipt.Id, match.Remaining[0]));
        // Block returns null, so nothing stands in the way of a cash refund in the same currency.
        Assert.Null(PosNetworkReturn.Block(true, match.Receipt, ReceiptPayMethod.Cash, "EUR"));
        var outcome = await till.Controller.RefundSaleAsync(LocationId, null, sale.Id, match.Receipt, new Dictionary<int, double> { [0] = 1 },
            false, false, "chipped", ReceiptPayMethod.Cash, null, null, default);
        Assert.Equal(8, Math.Abs(outcome.Refund.Total));

        // A second lookup shows 1 unit left and the one refund recorded.
        match = Assert.Single((await till.Controller.NetworkLookupAsync(LocationId, number, ["loc-2"], true)).Matches);
        Assert.Equal(1d, match.Remaining[0]);
        Assert.Single(match.Refunds);
        // This location's own sales are not searched, and the lookup needs a connection.
        Assert.Empty((await till.Controller.NetworkLookupAsync(LocationId, number, ["loc-3"], true)).Matches);
        // With the online flag false the lookup throws Offline instead of searching.
        Assert.Equal(NetworkLookupError.Offline, (await Assert.ThrowsAsync<NetworkLookupFailure>(() =>
            till.Controller.NetworkLookupAsync(LocationId, number, ["loc-2"], false))).Reason);
    }
}
