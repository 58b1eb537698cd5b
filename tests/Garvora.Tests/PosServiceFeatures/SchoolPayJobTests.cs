using Garvora.Pos.Money;
using Garvora.Pos.Service.School;
using Garvora.Tests.Auth;
using Garvora.Tests.Orders;
using Garvora.Tests.PosTill;

namespace Garvora.Tests.PosServiceFeatures;

/// <summary><c>schoolPay</c> through the till's controller as the till composes it (<see cref="TillRig"/>, the school
/// client over the staff backend as 030's PosMode.Service builds it), against the backend stand-in's school.</summary>
[Collection(AuthCollection.Name)]
public sealed class SchoolPayJobTests(OrdersRig rig) : IClassFixture<OrdersRig>
{
    private const string LocationId = OrdersRig.LocationId;

    [Fact]
    public async Task AnInvoiceIsPaidInCashAndPartlyRefundedAndAPaymentBeyondWhatIsOwedIsRefused()
    {
        await using var till = await TillRig.OpenAsync(rig, "till-school");
        var shift = (await till.Checkout.LoadOpenShiftsAsync(LocationId)).FirstOrDefault()
            ?? await till.Controller.OpenShiftAsync(LocationId, 0, null, CancellationToken.None);
        var staff = rig.Staff;
        var school = new PosSchoolClient(staff.GetAsync, staff.PostAsync);

        // The cashier types the invoice number: the family it belongs to, the invoice matched.
        var found = await PosSchoolWire.SearchAsync("R-2026-001", school.Deps(LocationId, numberOnly: false));
        var family = found.Account!;
        var invoice = family.Invoices.Single(i => i.Id == family.MatchedInvoiceId);
        Assert.Equal(12000, invoice.RemainingMinor);
        Garvora.Pos.Money.CashShiftRecord? onShift = null;
        var deps = till.Controller.SchoolRunDeps(school, LocationId, shift.Id, family.Id, null, s => onShift = s);

        var opId = PosSchoolPay.NewOpId(PosSchoolPay.Sign(invoice.Ref, 5000));
        var paid = await till.Controller.SchoolPayAsync(deps, new SchoolPosDraft(family.Id, family.Label, invoice.Ref, 5000,
            SchoolPosTender.Cash), opId, "School payment R-2026-001", new ReceiptAudit());
        Assert.True(paid.Ok, paid.Error);
        Assert.NotNull(paid.Receipt);
        // The same payment sent again (its op id) is not taken twice.
        Assert.True((await till.Controller.SchoolPayAsync(deps, new SchoolPosDraft(family.Id, family.Label, invoice.Ref, 5000,
            SchoolPosTender.Cash), opId, "School payment R-2026-001", new ReceiptAudit())).Ok);
        var after = (await school.LookupAsync(LocationId, null, family.Id)).Single();
        Assert.Equal(7000, after.Invoices.Single(i => i.Id == invoice.Id).RemainingMinor);
        var payment = Assert.Single(after.Payments);

        // More than the invoice still owes is refused by the school, and nothing is taken.
        var over = await till.Controller.SchoolPayAsync(deps, new SchoolPosDraft(family.Id, family.Label,
            after.Invoices.Single(i => i.Id == invoice.Id).Ref, 8000, SchoolPosTender.Cash),
            PosSchoolPay.NewOpId(PosSchoolPay.PartialPrepayment), "School payment R-2026-001", new ReceiptAudit());
        Assert.Equal((false, "amount_exceeds_due"), (over.Ok, over.Error));

        var refunded = await till.Controller.SchoolRefundAsync(deps, new SchoolPosRefundDraft(family.Id, family.Label,
            payment.Target, 2000, "cash"), PosSchoolPay.NewRefundOpId(), "School payment", "", new ReceiptAudit());
        Assert.True(refunded.Ok, refunded.Error);
        var last = (await school.LookupAsync(LocationId, null, family.Id)).Single();
        Assert.Equal(9000, last.Invoices.Single(i => i.Id == invoice.Id).RemainingMinor);
        Assert.Equal(3000, Assert.Single(last.Payments).RefundableMinor);

        // Paid back by card, the refund's shift leg is kept on the shift.
        var byCard = await till.Controller.SchoolRefundAsync(deps, new SchoolPosRefundDraft(family.Id, family.Label,
            Assert.Single(last.Payments).Target, 1000, "card"), PosSchoolPay.NewRefundOpId(), "School payment", "", new ReceiptAudit());
        Assert.Equal((true, false), (byCard.Ok, byCard.MovementFailed));
        Assert.Equal(("refund", 10d), (onShift!.Movements[^1].Type, onShift.Movements[^1].Amount));
    }
}
