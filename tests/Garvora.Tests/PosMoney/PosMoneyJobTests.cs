/*
 * Drives the till's money clients end to end through the staff post call the rig supplies. It
 * covers a cash shift with its movements and local ledger, a sale refunded in part plus a refund
 * made without a receipt, and two receipts recorded with no order id. It also covers a corporate
 * account charge capped at its balance and a tax-free form issued once and then voided. Every
 * order, folder and operation id gets a random suffix, so the tests can share the rig and run in
 * any order without colliding.
 */
using System.Text.Json.Nodes;
using Garvora.Core.Json;
using Garvora.Core.Models;
using Garvora.Orders.Data;
using Garvora.Orders.Pay;
using Garvora.Pos.Money;
using Garvora.Pos.Money.Layaway;
using Garvora.Pos.Money.TaxFree;
using Garvora.Tests.Auth;
using Garvora.Tests.Orders;

namespace Garvora.Tests.PosMoney;

/// <summary>The till's money (019 Money) through its own clients over the owner's signed staff calls to the
/// backend stand-in, and the shift ledger on SQLite.</summary>
[Collection(AuthCollection.Name)]
public sealed class PosMoneyJobTests(OrdersRig rig) : IClassFixture<OrdersRig>
{
    private const string LocationId = OrdersRig.LocationId;

    /// <summary>
    /// Every client in this class is built on this one delegate, so all calls go out as the rig's
    /// staff session.
    /// </summary>
    private MoneyPost Post => rig.Staff.PostAsync;

    private async Task<string> OwnerAsync() => (await rig.Owner.Sessions.CurrentOwnerIdAsync())!;

    /// <summary>
    /// Appends the first eight hex digits of a fresh GUID to the prefix, so Id("ord-") gives "ord-"
    /// followed by eight characters and repeated runs never reuse an order id or ledger folder.
    /// </summary>
    private static string Id(string prefix) => prefix + Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Records a cash sale in EUR whose subtotal, total and amount received all equal the sum of
    /// quantity times price. For example, ("Tea", 2, 3) and ("Cake", 1, 4) give line totals of 6
    /// and 4 and a total of 10, and each line's item id is "it-" plus its name.
    /// </summary>
    private async Task<Receipt> SaleAsync(params (string Name, double Qty, double Price)[] lines) =>
        await new ReceiptsClient(Post).RecordReceiptAsync(new RecordReceiptInput
        {
            LocationId = LocationId, OrderId = Id("ord-"), Currency = "EUR", PayMethod = ReceiptPayMethod.Cash,
            Items = [.. lines.Select(l => new ReceiptItemInput("it-" + l.Name, l.Name, "", l.Qty, l.Price, l.Qty * l.Price))],
            Subtotal = lines.Sum(l => l.Qty * l.Price), Total = lines.Sum(l => l.Qty * l.Price), Received = lines.Sum(l => l.Qty * l.Price),
        });

    [Fact]
    public async Task AShiftIsOpenedTakesCashInAndOutAndItsZReportComesFromTheLedger()
    {
        var client = new CashShiftClient(Post);
        // The ledger file sits in a folder made for this run, so no shift from an earlier run is
        // read into the report.
        using var ledger = new ShiftLedger(Path.Combine(Path.GetTempPath(), Id("ledger-"), "shifts.db"));
        var shift = await client.OpenShiftAsync(LocationId, 100);
        // Each shift record the server returns is handed to the ledger, so the ledger holds the
        // shift as it stands after every step.
        ledger.RememberShift(shift);
        // The pay-in result goes only to the ledger, while the pay-out result below replaces
        // shift, so the close works on the latest record.
        ledger.RememberShift(await client.AddMovementAsync(LocationId, shift.Id, CashMovementType.PayIn, 20, "change", "op-in"));
        shift = await client.AddMovementAsync(LocationId, shift.Id, CashMovementType.PayOut, 5, "milk", "op-out");
        ledger.RememberShift(shift);
        // A paid order whose posPayment names this shift, the cash method and a total of 30 is the
        // cash sale the report counts.
        ledger.RecordPayment("ord-z1", new JsonObject
        {
            ["status"] = "paid", ["posPayment"] = new JsonObject { ["shiftId"] = shift.Id, ["method"] = "cash", ["total"] = 30 },
        });

        var closed = await client.CloseShiftAsync(LocationId, shift.Id, 140);
        ledger.RememberShift(closed);
        // Expected cash is the float plus pay-ins minus pay-outs plus cash sales: 100 + 20 - 5 +
        // 30 = 145. With 140 counted at the close, the discrepancy is 140 - 145 = -5.
        var z = ShiftLedger.CashReportOf(closed, ledger.Report(closed, 140), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

        Assert.Equal("closed", closed.Status);
        Assert.Equal(2, closed.Movements.Count);
        Assert.Equal((20d, 5d), (z.PayIn, z.PayOut));
        Assert.Equal(30, z.Cash.Total);
        Assert.Equal(145, z.ExpectedCash);
        Assert.Equal(-5, z.Discrepancy);
    }

    [Fact]
    public async Task AReceiptIsRecordedRefundedInPartAndALineIsRefundedWithoutAReceipt()
    {
        var receipts = new ReceiptsClient(Post);
        var sale = await SaleAsync(("Tea", 2, 3), ("Cake", 1, 4));
        Assert.Equal(("sale", 10d), (sale.Type, sale.Total));

        var refund = await receipts.RefundReceiptAsync(new RefundReceiptInput
        {
            LocationId = LocationId, OriginalReceiptId = sale.Id, Items = [new RefundLineInput(0, 1)], Reason = "cold",
            RefundMethod = ReceiptPayMethod.Cash,
        });
        Assert.Equal(("refund", -3d, sale.Id), (refund.Type, refund.Total, refund.OriginalReceiptId));
        // Only one Tea is still refundable after the first refund, so asking for two on the same
        // line is refused.
        await Assert.ThrowsAsync<RefundExceedsException>(() => receipts.RefundReceiptAsync(new RefundReceiptInput
        {
            LocationId = LocationId, OriginalReceiptId = sale.Id, Items = [new RefundLineInput(0, 2)], RefundMethod = ReceiptPayMethod.Cash,
        }));

        // Quantity and price are given as text, as a form field holds them; 2 at 7.5 makes a
        // refund of 15.
        var form = new NoReceiptRefundForm
        {
            Lines = [new NoReceiptLine("k1", "Scarf", "2", "7.5")], Reason = "no receipt kept", Method = ReceiptPayMethod.Cash, Currency = "EUR",
        };
        // A null problem means the lines and the reason pass the form's checks before any body is
        // built.
        Assert.Null(RefundNoReceipt.Problem(form.Lines, form.Reason));
        var noReceipt = await receipts.RecordReceiptBodyAsync(RefundNoReceipt.Body(LocationId, "rfn_" + Id(""), form, null, null!));
        Assert.Equal(("refund", -15d), (noReceipt.Type, noReceipt.Total));
    }

    [Fact]
    public async Task TwoSalesRecordedWithAnEmptyOrderIdAreTwoReceipts()
    {
        var receipts = new ReceiptsClient(Post);
        // Both sales carry an empty order id, so no order links them.
        RecordReceiptInput Sale(double total) => new()
        {
            LocationId = LocationId, OrderId = "", Currency = "EUR", PayMethod = ReceiptPayMethod.Cash,
            Items = [new ReceiptItemInput("it-Tea", "Tea", "", 1, total, total)], Subtotal = total, Total = total, Received = total,
        };
        var first = await receipts.RecordReceiptAsync(Sale(3));
        var second = await receipts.RecordReceiptAsync(Sale(4));
        // Distinct ids show that the second sale was stored as its own receipt rather than taken
        // as a repeat of the first.
        Assert.NotEqual(first.Id, second.Id);
        Assert.Equal(4d, second.Total);
    }

    [Fact]
    public async Task ACorporateAccountPaysForASaleUpToItsBalance()
    {
        var owner = await OwnerAsync();
        var code = Id("EMP-");
        // Creates the account directly through the admin endpoint with 3000 minor units to spend.
        await Post("/admin/commerce/corporate-accounts/create", new JsonObject
        {
            ["locationId"] = LocationId, ["code"] = code, ["employeeName"] = "Ann Lee", ["clientName"] = "Acme", ["balanceMinor"] = 3000,
        }, default);
        var client = new CorporateAccountsClient(Post);
        var preview = await client.LookupAsync(owner, LocationId, code);
        // The 4500 bill is capped at what the account can spend, which is 3000, so the redeem
        // never asks for more than the balance.
        var charge = CorporateAccounts.CapMinor(4500, preview.SpendableMinor);
        var redeemed = await client.RedeemAsync(owner, LocationId, preview.AccountId, charge, Id("ord-"), null, "cashier");

        Assert.Equal(3000, redeemed.RedeemedMinor);
        // The 1500 left of the 4500 bill must be paid some other way.
        Assert.Equal(1500, CorporateAccounts.RemainingMinor(4500, redeemed.RedeemedMinor));
        // The account is now empty, so even 100 minor units is refused with the Insufficient
        // reason.
        var refused = await Assert.ThrowsAsync<CorporateException>(() => client.RedeemAsync(owner, LocationId, preview.AccountId, 100, Id("ord-"), null, null));
        Assert.Equal(CorporateReject.Insufficient, refused.Reason);
    }

    [Fact]
    public async Task ATaxFreeFormIsIssuedOnceAndVoided()
    {
        var sale = await SaleAsync(("Coat", 1, 240));
        var settings = TaxFreeSettings.Default with { Enabled = true };
        // The tax of 36.61 is the 18 percent already included in 240, that is 240 × 18 / 118.
        var receipt = new TaxFreeReceipt(sale.Id, sale.Number, "sale", LocationId, sale.IssuedAt, "GEL", 240m,
            [new TaxFreeReceiptItem(0, "Coat", "it-Coat", 1, 240m, "goods", "vat18", false)], new TaxFreeReceiptTax(36.61m, true, [18m]),
            "Shop", "TAX-1", "Main st 1", null!);
        // The receipt is checked against a list that holds only itself, with the same country
        // string used for the kind lookup below.
        var check = PosTaxFree.Check(receipt, [receipt], settings, "GE");
        var tourist = new TaxFreeTourist("Anna Smith", "X1234567", "DE");
        Assert.True(check.Ok, check.Block);
        Assert.Empty(PosTaxFree.Validate(tourist, PosTaxFree.KindOf(settings, "GE"), "GE"));

        var client = new PosTaxFreeClient(Post);
        // Each attempt number gives a different op id, so the second issue is a new request rather
        // than a replay, and the server refuses it because the sale already has a form.
        JsonObject Issue(int attempt) => PosTaxFree.IssueBody(LocationId, sale.Id, PosTaxFree.OpId(sale.Id, "issue", attempt),
            PosTaxFree.KindOf(settings, "GE"), settings.Operator, "GB-2026-001", tourist, check);
        var mark = await client.IssueAsync(Issue(0));
        Assert.True(mark.Issued);
        // Only the last four characters of the passport number come back on the mark.
        Assert.Equal("4567", mark.PassportLast4);
        Assert.Equal("already_issued", (await Assert.ThrowsAsync<TaxFreeException>(() => client.IssueAsync(Issue(1)))).Code);

        // The void is sent with an op id of its own, separate from the two issue attempts.
        var voided = await client.VoidAsync(PosTaxFree.VoidBody(LocationId, sale.Id, PosTaxFree.OpId(sale.Id, "void", 0), "typo"));
        Assert.Equal("voided", voided.Status);
    }
}
