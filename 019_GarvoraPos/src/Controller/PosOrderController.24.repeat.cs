/*
 * Drives the fiscal step of a refund saga, starts new refund sagas, and checks an order against
 * sale, marking-capability and EGAIS refusals. RefundReceiptAsync computes the refund amount and
 * saves a saga whose cash step is Pending only for cash refunds, then hands it to
 * RunRefundSagaAsync. ContinueFiscalAsync builds the fiscal lines once, persists each state change
 * and maps the issuer's outcome to Done, Skipped, Failed or Uncertain. SaleRefusalAsync returns
 * the first refusal text from three checks, or null.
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
using static Garvora.Pos.Money.Portions;

namespace Garvora.Pos.Controller;

public sealed partial class PosOrderController : IAsyncDisposable
{
    public async Task<(RefundSaga Saga, FiscalOutcome? Fiscal)> ContinueFiscalAsync(RefundSaga saga, CancellationToken ct)
    {
        // A settled fiscal step returns with no outcome and no issuer call.
        if (saga.FiscalSettled)
            return (saga, null);
        // The lines and their minor-unit total are computed only once and kept on the saga, which
        // is persisted with the next state, so a retry reuses the same lines.
        if (saga.FiscalLines is null)
        {
            var line = await RefundDeliveryLineAsync(saga.Refund, ct);
            var (lines, total) = PosReceiptIssuer.RefundFiscalLines(
                saga.Refund, Texts.FiscalServiceLine, line);
            saga = saga with { FiscalLines = lines, FiscalTotalMinor = total };
        }
        var issuable = saga.FiscalLines!;
        // With no issuable lines the step is Skipped and the issuer is never called.
        if (issuable.Count == 0)
            return (PersistSaga(saga with { Fiscal = RefundStep.Skipped }), null);
        // Sending is persisted before the call, so an interrupted issue stays visible on the saga.
        saga = PersistSaga(saga with { Fiscal = RefundStep.Sending });
        FiscalOutcome outcome;
        try
        {
            // The pay mode comes from store credit when present; otherwise it is "cash" for cash
            // refunds and "card" for any other method.
            outcome = await _issuer.FiscalRefundAsync(
                saga.LocationId,
                saga.FiscalOpId,
                issuable,
                saga.Credit?.PayMode ?? (saga.Method == ReceiptPayMethod.Cash ? "cash" : "card"),
                saga.FiscalTotalMinor,
                20000,
                ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // A thrown error becomes an outcome that is neither ok nor skipped, so it ends up
            // Uncertain below.
            outcome = new FiscalOutcome(false, false, ex.Message, null);
        }
        if (outcome.Ok)
            return (PersistSaga(saga with
            {
                Fiscal = RefundStep.Done,
                FiscalCode = null,
                FiscalReceiptNo = outcome.ReceiptNo
            }), outcome);
        // A Skipped outcome counts as genuinely skipped unless it came via "cloud" while LanSale
        // is set and Cloud is not. Only that combination is treated as an unreachable bridge and
        // marked Failed below.
        if (outcome.Skipped
            && (outcome.Via != "cloud" || _s.Fiscal.LanSale == null || _s.Fiscal.Cloud != null))
            return (PersistSaga(saga with { Fiscal = RefundStep.Skipped, FiscalCode = null }), outcome);
        if (outcome.Skipped)
            return (PersistSaga(saga with { Fiscal = RefundStep.Failed, FiscalCode = "bridge_unreachable" }), outcome);
        // Any other outcome is neither ok nor skipped, so the step is recorded Uncertain rather
        // than Failed, keeps the error as FiscalCode and is reported through OnError.
        _o.OnError?.Invoke(new InvalidOperationException(outcome.Error ?? "fiscal refund failed"), "fiscal refund uncertain");
        return (PersistSaga(saga with { Fiscal = RefundStep.Uncertain, FiscalCode = outcome.Error }), outcome);
    }

    public async Task<RefundOutcome> RefundReceiptAsync(
        string locationId,
        string shiftId,
        string originalReceiptId,
        Receipt? sale,
        IReadOnlyDictionary<int, double> qtyByIdx,
        bool full,
        bool hadPriorRefunds,
        string reason,
        ReceiptPayMethod method,
        bool? restock,
        ReceiptAudit? audit,
        NetworkRefundTarget? network,
        StoreCreditRequest? credit,
        CancellationToken ct)
    {
        // The write gate is checked first, before any amount is computed or any saga is saved.
        PosWriteGate.Current.Ensure(PosWritePoint.Refund, "RefundReceiptAsync");
        // Without the original sale, both Amount and AmountMinor are 0.
        double amount = sale == null ? 0d : ReceiptsMath.RefundTotal(sale, qtyByIdx, full, hadPriorRefunds);
        // Items are sorted by line index, so {2: 1, 0: 3} becomes [(0, 3), (2, 1)]. The cash step
        // starts Pending only for cash refunds and is Skipped otherwise.
        var saga = new RefundSaga
        {
            Id = Uuid7.Generate(_time.GetUtcNow().ToUnixTimeMilliseconds()),
            OwnerId = await OwnerAsync(ct),
            LocationId = locationId,
            ShiftId = shiftId,
            OriginalReceiptId = originalReceiptId,
            Sale = sale,
            HadPriorRefunds = hadPriorRefunds,
            Items = [.. qtyByIdx.OrderBy(kv => kv.Key).Select(kv => new RefundLineInput(kv.Key, kv.Value))],
            Full = full,
            Reason = reason,
            Method = method,
            Restock = restock,
            Audit = audit,
            Amount = amount,
            AmountMinor = sale == null ? 0L : PosMoneyIntents.ToMinor(amount, sale.Currency),
            CreatedAt = NowIso(),
            Cash = method == ReceiptPayMethod.Cash ? RefundStep.Pending : RefundStep.Skipped,
            OriginLocationId = network?.OriginLocationId,
            NetworkCurrency = network?.Currency,
            NetworkSeller = network?.Seller,
            Credit = StoreCreditStateOf(credit)
        };
        // When a saga store is present, the saga is saved before any step runs, so its record
        // exists even if a later step is interrupted.
        _s.RefundSagas?.Save(saga);
        return await RunRefundSagaAsync(saga, ct);
    }

    private async Task<string?> SaleRefusalAsync(OrderFile file, OrderSummary o, CancellationToken ct)
    {
        var inventory = await _s.Products.InventoryIndexAsync(ct);
        // Quantities already covered by partial payments are subtracted, so only lines with a
        // remaining quantity above zero are checked.
        var paid = RestSale.PaidQty(file.PosPayment?.Partials?.Select(PartialView.Of).ToList());
        var items = ActiveItems(file).Where(item => RestSale.RemainingQty(item, paid) > 0).ToList();
        var refusal = RuSaleGate.SaleRefusalText(
            items.Select(item => RuSaleLineOf(item, paid)),
            inventory.Ru,
            true,
            Texts.EgaisSaleRefused,
            MarkScanRequiredTemplate,
            AlcoholRemoteSale.Of(file),
            Texts.AlcoholRemoteRefused,
            true);
        // The checks stop at the first refusal: sale rules first, then the marking capabilities of
        // the remaining items, then the EGAIS check on the whole order.
        if (refusal != null)
            return refusal;
        var caps = await MarkingCapsRefusalAsync(o.LocationId, MarkedNamesOf(items), false, ct);
        if (caps != null)
            return caps;
        return await EgaisOrderRefusalAsync(file, o.OrderId, o.LocationId, inventory.Ru, ct);
    }
}
