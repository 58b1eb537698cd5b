using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.Orders.Pay;
using Garvora.Orders.RuSale;
using Garvora.Orders.Taking;
using Garvora.Pos.Catalog;
using Garvora.Pos.Money;
using Garvora.Pos.Sync;
using Garvora.Pos.Taking;

namespace Garvora.Pos.Controller;

// The POS order controller the terminal's handlers call. Partial because its paths are grouped by concern and share the instance's state.
public sealed partial class PosOrderController : IAsyncDisposable
{
    // Repays a debt outside an order: the ledger record, its standalone receipt and, for cash, the shift movement. Keyed by `opId`, so a replay finds its record in the ledger and writes none.
    public async Task<StandaloneSaleResult> RepayDebtAsync(string opId,
       string locationId, DebtGuest guest, double amountMajor, string lineName,
       string method, string? shiftId, ReceiptAudit? audit, JsonObject? terminal,
       IReadOnlyList<DebtRecord>? ledger, CancellationToken ct)
    {
        // Rounds to whole minor units before any use, so the ledger, receipt and movement all
        // carry the same amount. For example, 12.3449 becomes 1234.49, then 1234, then 12.34.
        var amount = KotlinMath.RoundToLong(amountMajor * 100.0) / 100.0;
        // The record id comes only from `opId`, so a retried operation maps to the same record and
        // the replay check below can find it.
        var id = Debts.RepaymentRecordId(opId);
        // A replay whose record is already in the ledger writes nothing; else the ledger the write returns is kept.
        IReadOnlyList<DebtRecord> agg;
        if (ledger != null && ledger.Any(r => r.Id == id)) agg = ledger;
        else
        {
            var now = _time.GetUtcNow();
            var outcome = await _debts.AddAsync(await OwnerAsync(ct), locationId, new DebtRecord
            {
                Id = id,
                Phone = Debts.NormalizePhone(guest.Phone),
                Name = string.IsNullOrWhiteSpace(guest.Name) ? null : guest.Name.Trim(),
                Type = "repayment",
                Amount = amount,
                Note = "POS",
                Date = now.UtcDateTime.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                CreatedAt = NowIso(),
                LocationId = locationId,
            }, ct);
            agg = outcome.Ledger;
        }
        // The receipt key is also derived from `opId`, so a replay reissues under the same key.
        // The minor-unit amount is taken from the already rounded value, for example 12.34 becomes
        // 1234.
        var receipt = await _issuer.IssueStandaloneAsync(new StandaloneReceiptInput(
            StandaloneReceiptKind.DebtRepayment, locationId, $"debtr_{opId}", lineName,
            amount, (int)KotlinMath.RoundToLong(amount * 100.0), CurrencyFor(locationId),
            method, shiftId, audit, terminal, 20000), ct);
        // No cash movement for a refused receipt or a non-cash repayment; the ledger record stays either way.
        var movement = receipt.Refused || method != "cash" ? null
            : await MovementBestEffortAsync(locationId, shiftId, amount,
                $"{lineName} {guest.Phone}", $"mv_debtr_{opId}", ct);
        // `agg` is the caller's ledger on a replay and the ledger returned by the write otherwise.
        return new StandaloneSaleResult(receipt.Receipt, receipt.Fiscal, movement, agg);
    }
}
