using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.Orders.Data;
using Garvora.Orders.Signals;

namespace Garvora.Orders.Pay;

/// Thrown when the ledger Update signal itself fails (the PHP contract: fail loudly — the operator must see a refusal, not a
/// phantom "paid").
public sealed class IssueReceiptException : Exception
{
    public IssueReceiptException(string message, SignalResult? result = null) : base(message) => Result = result;
    public SignalResult? Result { get; }
}

public sealed class RemoteReceipt
{
    private readonly OrderActionsRepository _actions;
    private readonly StaffApi _api;
    private readonly IHardwareCommands _hardware;
    private readonly Func<string, JsonObject, CancellationToken, Task<LanSaleOutcome>>? _lanSale;

    /// <param name="lanSale">The host's BO-first LAN sale hook (PassThrough since it ferries raw fiscal
    /// wire json); null = no BO configured (the fiscal sale goes straight to the cloud relay).</param>
    public RemoteReceipt(
        OrderActionsRepository actions,
        StaffApi api,
        IHardwareCommands hardware,
        Func<string, JsonObject, CancellationToken, Task<LanSaleOutcome>>? lanSale = null)
    {
        _actions = actions;
        _api = api;
        _hardware = hardware;
        _lanSale = lanSale;
    }

    /// Executes the whole remote issuance in the exact PHP order. Fiscal never fails the order.
    public async Task<RemoteReceiptResult> IssueAsync(
        IssueRemoteReceiptInput input,
        string? operatorSub = null,
        Action<RemoteReceiptStep>? onStep = null,
        CancellationToken ct = default)
    {
        // The ledger update runs first and must succeed before anything else happens, so a failed
        // update can never leave a stored receipt or a fiscal sale for an unpaid order.
        var result = await _actions.PayWithPosPaymentAsync(
            d: input.Domain,
            id: input.OrderId,
            method: input.PaymentMethod,
            total: Receipts.Round2Away(input.Total),
            tip: Receipts.Round2Away(input.Tip),
            received: input.Received is { } r ? Receipts.Round2Away(r) : null,
            change: input.Change is { } c ? Receipts.Round2Away(c) : null,
            shiftId: input.ShiftId,
            cashierSub: input.CashierSub,
            operatorSub: operatorSub,
            orderPayments: input.OrderPayments,
            ct: ct).ConfigureAwait(false);

        // This is the only place where IssueAsync throws on a business failure. Every later step
        // only degrades the result.
        if (!result.Success)
        {
            throw new IssueReceiptException("update signal failed: " + result.Error, result);
        }

        // From here on the order counts as paid, so later failures must be reported in the result
        // and must not be thrown.
        onStep?.Invoke(RemoteReceiptStep.Paid);

        JsonObject? receipt = null;
        // A failure to record the receipt is swallowed and shows up as ReceiptFailed. Only a
        // cancellation of this call's own token is rethrown.
        try
        {
            var data = await _api.PostAsync("/receipts", Receipts.RecordBody(input), ct).ConfigureAwait(false);
            receipt = data?["receipt"] as JsonObject;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            receipt = null;
        }

        onStep?.Invoke(receipt != null ? RemoteReceiptStep.ReceiptRecorded : RemoteReceiptStep.ReceiptFailed);

        // The fiscal sale runs even when the receipt was not recorded.
        var fiscal = await FiscalSaleAsync(input, ct).ConfigureAwait(false);
        return new RemoteReceiptResult(receipt, fiscal);
    }

    /// The fiscal sale step alone; `IssueAsync` runs it last, other callers may run it directly.
    public async Task<FiscalOutcome> FiscalSaleAsync(IssueRemoteReceiptInput input, CancellationToken ct = default)
    {
        // A rest fiscal bundle that resolved no billable items: nothing to fiscalize — skip (a
        // `TargetDisposition::NONE` sale with no item rows is a premature fire or an already-fiscalized
        // re-call; the staff sale dialog must never emit this). Also a soft skip (RestDispositions still
        // pays, as it would pay the BO with no fiscal rows).
        if (input.Rest is { Items: { Count: 0 } })
        {
            // Skipped with no error and no provider, so the caller treats it as a soft no-op and
            // not as a failure.
            return new FiscalOutcome(Ok: false, Skipped: true, Error: null, Result: null, Via: null);
        }

        try
        {
            var items = Receipts.FiscalItemsOf(input);
            var payload = Receipts.FiscalSalePayload(input, items, Receipts.SumFiscalMinor(items));

            // BO-FIRST: the signal already settled the decision; BO++ decides whether this POS
            // is LAN-fiscal; the cloud relay is the FALLBACK only. No chain wired (no BO concept — `pos.url`
            // empty) → straight to the cloud relay, nothing ever probed.
            if (_lanSale != null)
            {
                LanSaleOutcome lan;
                try
                {
                    // The payload is deep-cloned so the LAN hook cannot change the object that the
                    // cloud send may still use afterward.
                    lan = await _lanSale(input.LocationId, (JsonObject)payload.DeepClone(), ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
                {
                    // A thrown LAN hook is turned into a Failed outcome and goes through the same
                    // decision as a reported failure.
                    lan = new LanSaleOutcome.Failed(ex.Message);
                }

                if (lan != null)
                {
                    // A non-null decision ends the sale here. A null decision falls through to the
                    // cloud relay.
                    var decided = LanFiscal.Decide(lan);
                    if (decided != null)
                    {
                        return decided;
                    }

                    // The LAN path was tried but gave no decision and there is no relay, so this
                    // is a soft skip credited to "lan".
                    if (_hardware == null)
                    {
                        return new FiscalOutcome(Ok: false, Skipped: true, Error: null, Result: null, Via: "lan");
                    }
                }
            }

            if (_hardware == null)
            {
                return new FiscalOutcome(Ok: false, Skipped: true, Error: null, Result: null, Via: "cloud");
            }

            try
            {
                var receipt = await _hardware
                    .SendAsync(input.LocationId, "fiscal.sale", payload, TimeSpan.FromMilliseconds(input.TimeoutMs), ct)
                    .ConfigureAwait(false);
                return new FiscalOutcome(Ok: true, Skipped: false, Error: null, Result: receipt, Via: "cloud");
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                var message = ex.Message;
                // Errors whose message matches Skippable count as soft skips. Any other relay
                // error is passed back with its message as a hard fiscal failure, but the order
                // stays paid.
                return Receipts.Skippable.IsMatch(message)
                    ? new FiscalOutcome(Ok: false, Skipped: true, Error: null, Result: null, Via: "cloud")
                    : new FiscalOutcome(Ok: false, Skipped: false, Error: message, Result: null, Via: "cloud");
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // The outer catch covers building the items and payload, so a bad input still comes
            // back as a fiscal error and not as an exception.
            return new FiscalOutcome(Ok: false, Skipped: false, Error: ex.Message, Result: null, Via: null);
        }
    }
}
