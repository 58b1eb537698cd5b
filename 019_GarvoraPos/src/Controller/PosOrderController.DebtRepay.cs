/*
 * Records a guest's debt repayment at the point of sale. It adds a repayment entry to the debt
 * ledger unless an entry for the same operation id is already there, then issues a standalone
 * debt-repayment receipt. For cash payments whose receipt is not refused, it also logs a shift
 * cash movement. The ledger record, receipt and movement ids are all derived from opId. The result
 * carries the receipt, fiscal data, movement and ledger.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Auth;
using Garvora.Core;
using Garvora.Core.Json;
using Garvora.Core.Models;
using Garvora.Orders.Kiosk;
using Garvora.Orders.Pay;
using Garvora.Orders.RuSale;
using Garvora.Orders.Shift;
using Garvora.Pos.Catalog;
using Garvora.Pos.Design.Session;
using Garvora.Pos.Money;
using Garvora.Pos.Money.NetworkReturn;
using Garvora.Pos.Money.StoreCredit;
using Garvora.Pos.Sync;
using Garvora.Print;
using Garvora.Scan;
using Garvora.Sync;
using Garvora.Sync.Autonomy;

namespace Garvora.Pos.Controller;

public sealed partial class PosOrderController : IAsyncDisposable
{

    public async Task<StandaloneSaleResult> RepayDebtAsync(
        string locationId,
        string shiftId,
        DebtGuest guest,
        double amountMajor,
        string method,
        string lineName,
        string opId,
        ReceiptAudit? audit,
        JsonObject? terminal,
        IReadOnlyList<DebtRecord>? ledger,
        CancellationToken ct)
    {
        // The write-gate check runs before any ledger or receipt work begins.
        PosWriteGate.Current.Ensure(PosWritePoint.StoredValue, "RepayDebtAsync");
        // Rounds to two decimals, e.g. 12.3456 becomes 1234.56, then 1235, then 12.35.
        double amount = KotlinMath.RoundToLong(amountMajor * 100d) / 100d;
        string id = Debts.RepaymentRecordId(opId);
        IReadOnlyList<DebtRecord>? records;
        // A retry with the same opId finds its earlier record here and reuses the ledger, so no
        // second repayment is added.
        if (ledger != null && ledger.Any(r => r.Id == id))
        {
            records = ledger;
        }
        else
        {
            var now = _time.GetUtcNow();
            var (_, updated) = await _debts.AddAsync(await OwnerAsync(ct), locationId, new DebtRecord
            {
                Id = id,
                Phone = Debts.NormalizePhone(guest.Phone),
                Name = string.IsNullOrWhiteSpace(guest.Name) ? null : guest.Name.Trim(),
                Type = "repayment",
                Amount = amount,
                Note = "POS",
                Date = now.UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                CreatedAt = NowIso(),
                LocationId = locationId
            }, ct);
            records = updated;
        }
        // The receipt id reuses opId, and the amount is also passed in minor units, e.g. 12.35
        // becomes 1235.
        var result = await _issuer.IssueStandaloneAsync(new StandaloneReceiptInput(
            StandaloneReceiptKind.DebtRepayment,
            locationId,
            "debtr_" + opId,
            lineName,
            amount,
            (int)KotlinMath.RoundToLong(amount * 100d),
            CurrencyFor(locationId),
            method,
            shiftId,
            audit,
            terminal,
            20000), ct);
        // A movement is made only for cash and only when the receipt was not refused. Otherwise it
        // stays null.
        CashShiftRecord? movement = method == "cash" && !result.Refused
            ? await MovementBestEffortAsync(locationId, shiftId, amount, lineName + " " + guest.Phone, "mv_debtr_" + opId, ct)
            : null;
        return new StandaloneSaleResult(result.Receipt, result.Fiscal, movement, records, result.ReceiptPending);
    }
}
