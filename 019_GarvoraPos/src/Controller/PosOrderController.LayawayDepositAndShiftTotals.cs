using Garvora.Pos.Design.Session;
using Garvora.Pos.Money;
using Garvora.Pos.Money.Layaway;
using Garvora.Pos.Money.Advance;
using static Garvora.Pos.Money.ShiftOps;
using System;
using System.Globalization;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Garvora.Pos.Controller;

public sealed partial class PosOrderController : IAsyncDisposable
{
    // ── layaway ────────────────────────────────────────────

    /// <summary>Accept a buyer's deposit (cash or card) against a layaway. POS wire parity.
    /// Receipt, takings and hold first; the order file is written once tender is in hand — an order
    /// never materialises without its money. Caller refreshes the returned <see cref="LayawayState"/>.</summary>
    public async Task<LayawayDepositResult> LayawayDepositAsync(
        string method, long amountMinor, LayawayState s, string opId,
        string? lineName, string? shiftId, ReceiptAudit? audit, JsonObject? terminal,
        PosLayaway layaway, string movementLabel, bool created,
        CancellationToken ct = default)
    {
        PosWriteGate.Current.Ensure(PosWritePoint.Receipt, nameof(LayawayDepositAsync));
        // Any method other than "card", including null or a typo, is recorded as cash and goes
        // into the shift takings.
        var normalizedMethod = method == "card" ? "card" : "cash";
        var major = PosLayaways.Major(amountMinor);
        var paidSoFar = s.Money.PaidMinor;
        var paymentSign = s.Ru
            ? PosLayaways.PaymentSign(paidSoFar, amountMinor, PosLayaways.ToMinor(s.Total))
            : null;
        // The receipt carries the sign only when the caps allow it, but the stored entry keeps the
        // sign regardless.
        var paymentMethodSign = s.Caps?.PaymentMethodSign == true ? paymentSign : null;
        // The file's order number wins over the order's number. Invariant culture keeps the digits
        // free of locale grouping.
        var orderNumber = (s.File.OrderNumber ?? (int?)s.Order.OrderNumber)?.ToString(CultureInfo.InvariantCulture);

        // 1. Receipt first: hold and takings only follow a sealed receipt.
        PosReceiptResult paid = await _issuer.IssueStandaloneAsync(new StandaloneReceiptInput(
            StandaloneReceiptKind.OrderAdvance,
            s.LocationId,
            opId,
            lineName!,
            major,
            (int)amountMinor,
            s.Currency,
            normalizedMethod,
            shiftId!,
            audit!,
            terminal!,
            20000)
        { OrderId = s.Order.OrderId, OrderNumber = orderNumber, PaymentMethodSign = paymentMethodSign, KnownCaps = s.Caps }, ct);
        // A refused receipt returns before takings, hold or order write, so nothing is recorded
        // for this deposit.
        if (paid.Refused)
            return new LayawayDepositResult(true, false, layaway, null, paid.Fiscal, false, paid.ReceiptCode);

        // A fiscal step that was skipped does not count as OK, even if it reports Ok.
        var fiscalOk = paid.Fiscal is { Ok: true, Skipped: false };
        var shiftSkipped = false;
        if (normalizedMethod == "cash")
        {
            var movement = await MovementBestEffortAsync(
                s.LocationId, shiftId!, major, movementLabel, "mv_" + opId, ct);
            // A failed cash movement does not fail the deposit. It is only reported back as
            // ShiftSkipped.
            shiftSkipped = movement is null;
        }

        // 2. Durable tender facts: receipt number, sealed fiscal outcome, signed counterparty sign.
        var entry = new PosAdvanceEntry(
            ReceiptId: paid.Receipt?.Id, Amount: major, Method: normalizedMethod, PaidAt: NowIso(),
            Sign: paymentSign, OpId: opId, ShiftId: shiftId,
            Fiscalized: fiscalOk);
        PosLayaway next = layaway;
        // The stock hold is placed only when this deposit creates the layaway. Later deposits keep
        // the existing hold.
        if (created)
            next = next with { Hold = await LayawayHoldAsync(
                 s.LocationId, s.Order.OrderId,
                PosLayaways.HoldItems(s.File.Items), next.Until, ct) };
        // The new entry is added to the advances already in the order file rather than replacing
        // them.
        var list = PosAdvances.Next(PosAdvances.RawOf(s.File.PosPayment), entry);
        var posPayment = new JsonObject { ["advances"] = list, ["layaway"] = next.Json() };
        var fields = new JsonObject { ["posPayment"] = posPayment };
        // Customer details are written only on creation with a non-empty name. An empty phone is
        // left out.
        if (created && next.CustomerName.Length > 0)
        {
            var cust = new JsonObject { ["name"] = next.CustomerName };
            if (!string.IsNullOrEmpty(next.CustomerPhone)) cust["phone"] = next.CustomerPhone;
            fields["customer"] = cust;
        }
        var r = await _orders.Actions.UpdateOrderFieldsAsync(
            _orders.OrderFolder(s.LocationId), s.Order.OrderId,
            fields, ct);
        // The flash is shown only after the order is saved.
        if (r.Success) _orders.ShowFlash(FiscalFlashMessage(paid.Fiscal)!);
        return new LayawayDepositResult(
            Refused: false,
            Signalled: r.Success,
            Layaway: next,
            Advance: entry,
            Fiscal: paid.Fiscal,
            MovementFailed: shiftSkipped,
            Error: r.Success ? null : SyncErrorText(r.Error) ?? r.Error);
    }

    /// <summary>Fetch the cash shift's local totals for the close screen. Null when there
    /// is no shift ledger, no pending shift facts, or the ledger can't report them.</summary>
    public async Task<LocalTotals?> ShiftLocalTotalsAsync(
        string locationId, string? shiftId, IPosShiftCommands sj, CancellationToken ct = default)
    {
        if (_s.ShiftLedger is null) return null;
        CashShiftRecord? known = await KnownShiftAsync(locationId, shiftId, ct);
        bool hasFacts;
        try
        {
            // The local checks run first. The shift commands are queried only when both local
            // checks find nothing.
            hasFacts = OpenOpOf(shiftId).Length > 0
                || known?.Pending == true
                || await sj.HasPendingAsync(locationId);
        }
        // An unreadable pending flag counts as facts present.
        catch (Exception e) when (e is not OperationCanceledException)
        {
            hasFacts = true;
        }
        if (!hasFacts) return null;
        // With no known shift, totals come from a provisional shift with a zero opening amount.
        var rec = known ?? ProvisionalShift(shiftId, locationId, 0, null);
        try
        {
            return _s.ShiftLedger.Report(rec).Totals;
        }
        catch (ShiftLedgerException e)
        {
            // Only ledger errors are absorbed here. Other exceptions reach the caller.
            _o.OnError?.Invoke(e, "shift ledger read failed");
            return null;
        }
    }

    /// <summary>Append a manual cash movement into a copy of the current cash shift and
    /// mark it Pending (withdrawal / income / supplier). Throws if no shift could be
    /// built (no open shift): callers must not write a local ledger entry
    /// that could claim success.</summary>
    private async Task<CashShiftRecord?> CachedShiftMovementAsync(
        string locationId, CancellationToken ct,
        string? shiftId, string opId, CashMovementType type, double amount,
        string? reason, SupplierPayout? payout)
    {
        CashShiftRecord? cached = await CachedShiftAsync(locationId, ct);
        // The cached shift is used only when it is the requested shift.
        CashShiftRecord? rec = cached is not null && cached.Id == shiftId
            ? cached
            : ProvisionalShift(shiftId, locationId, 0, null);
        var mv = new CashMovement
        {
            Id = opId, Type = CashMovementTypes.Wire(type), Amount = amount,
            Reason = reason,
            By = new CashierRef(_s.Staff()?.Sub ?? "", null),
            At = NowIso(),
        };
        if (payout is not null) mv = payout.ApplyTo(mv);
        // Copy the shift so the mutation can't leak into the cache the rest of the app
        // reads (with-expression = copy).
        return rec! with
        {
            // The new movement is appended into a new array, so the cached record's movements stay
            // unchanged.
            Movements = [.. rec.Movements, mv],
            Pending = true,
        };
    }
}
