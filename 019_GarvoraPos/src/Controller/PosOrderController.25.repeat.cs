/*
 * Runs a refund saga through its phases in a fixed order, and changes the staff-meal comp rule on
 * one order line. RefundAsync lets only one run per saga id proceed at a time. It chains the
 * store-credit issue, registry, a one-time risk record, cash, fiscal and store-credit fiscal
 * phases, each returning the saga value the next one works on, and removes the saga once it is
 * complete. SetLineCompAsync edits only the local taking buffer for drafts. For a sent order it
 * rewrites the canonical items and writes a patch through the order actions, and only then mirrors
 * the rule locally.
 */
using Garvora.Core.Models;
using Garvora.Core.Orders;
using Garvora.Device;
using Garvora.Orders.Data;
using Garvora.Orders.Taking;
using Garvora.Pos.Money.Comp;
using Garvora.Pos.Money.FreePrice;
using Garvora.Pos.Sync;
using Garvora.Pos.Taking;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Controller;

public sealed partial class PosOrderController : IAsyncDisposable
{
    public async Task<RefundOutcome?> RefundAsync(
        RefundSaga saga,
        CancellationToken ct = default)
    {
        // The dictionary serves as a set of running saga ids: TryAdd fails when the same id is
        // already running, so a concurrent second call throws instead of running the phases twice.
        if (!_refundsInFlight.TryAdd(saga.Id, 0))
            throw new Garvora.Pos.Sync.RefundInFlightException(saga.Id);
        try
        {
            // Each phase's return value replaces saga, so every later phase and the final outcome
            // see the changes made before it.
            saga = await StoreCreditIssuePhaseAsync(saga, ct);
            saga = await RefundRegistryPhaseAsync(saga, ct);
            // RiskRecorded is persisted right after recording, so running the same saga again
            // after a later phase fails does not record the refund risk twice.
            if (!saga.RiskRecorded)
            {
                var receipt = saga.Refund;
                // The amount is the absolute receipt total, so a total of -12.50 is recorded as
                // 12.50. A blank reason falls back to "#" plus the shown number, e.g. "#42". An
                // approval is passed only when the saga's audit carries one, copying its sub and
                // name.
                RecordRisk(
                    "refund",
                    saga.LocationId,
                    Math.Abs(receipt.Total),
                    string.IsNullOrWhiteSpace(saga.Reason)
                        ? "#" + saga.ShownNumber.ToString(
                            System.Globalization.CultureInfo.InvariantCulture)
                        : saga.Reason,
                    receipt.OrderId,
                    receipt.OrderNumber,
                    receipt.Id,
                    saga.Audit?.Approval is { } ap
                        ? new Garvora.Orders.Taking.ReceiptApproval
                        {
                            BySub = ap.BySub,
                            ByName = ap.ByName,
                        }
                        : null,
                    persistedOriginAmount: 0,
                    persistedReason: saga.Reason);
                saga = PersistSaga(saga with { RiskRecorded = true });
            }
            saga = await RefundCashPhaseAsync(saga, ct);
            // Besides the updated saga, the fiscal phase yields the fiscal outcome, which is
            // handed back to the caller inside RefundOutcome.
            var (sagaAfterFiscal, fiscal) = await RefundFiscalPhaseAsync(saga, ct);
            saga = sagaAfterFiscal;
            saga = await StoreCreditFiscalPhaseAsync(saga, ct);
            // Only a complete saga is removed; an incomplete one is left in place for a later run.
            if (saga.Complete) RemoveSaga(saga.Id);
            return new RefundOutcome(saga.Refund, fiscal, saga);
        }
        finally
        {
            // Runs on success and on any exception, so the id is freed for another run; it uses
            // the id of the latest saga value.
            _refundsInFlight.TryRemove(saga.Id, out _);
        }
    }
    /// <summary>
    /// Expected cases return an outcome instead of throwing. Nothing covers a submitting buffer, no
    /// location, or a missing or companion line. Gone covers a non-null rule on an ineligible line,
    /// or a line the canonical order no longer has. Offline covers no connection or no canon. A
    /// null rule skips the eligibility check.
    /// </summary>
    private async Task<CompResult> SetLineCompAsync(
        string lineId,
        JsonObject? rule,
        Garvora.Orders.Taking.ReceiptApproval? approval,
        CancellationToken ct)
    {
        var cur = T;
        if (cur.Submitting || cur.Location == null)
            return new CompResult(CompOutcome.Nothing);
        var line = cur.Lines.FirstOrDefault(l => l.LineId == lineId);
        if (line == null || line.IsCompanion)
            return new CompResult(CompOutcome.Nothing);
        if (rule != null && !PosLineComp.Eligible(line))
            return new CompResult(CompOutcome.Gone);
        // With no target order, or in draft mode, the change stays local: the lines are rewritten,
        // the approval is tracked per line id and a draft save is scheduled; nothing is written to
        // the order.
        if (cur.TargetOrder == null || cur.DraftMode)
        {
            SetTaking(x => x with
            {
                Lines = PosLineComp.WithComp(x.Lines, lineId, rule),
            });
            // The approval is kept only for a set rule with a non-empty approver sub. Any other
            // call removes the entry, so clearing a comp also drops its approval.
            lock (_compApprovals)
            {
                if (rule != null
                    && approval is { BySub.Length: > 0 })
                    _compApprovals[lineId] = approval;
                else
                    _compApprovals.Remove(lineId);
            }
            ScheduleDraftSave();
            return new CompResult(CompOutcome.Done);
        }
        var target = cur.TargetOrder;
        if (!_s.IsOnline())
            return new CompResult(CompOutcome.Offline);
        if (!await _orders.EnsureWriterTrustAsync())
            return new CompResult(CompOutcome.NoAccess,
                _orders.NoStaffAccessText);
        var loc = _orders.OrderFolder(target.LocationId);
        // A failed fetch is reported as Offline, because CanonOrNullAsync turns any
        // non-cancellation error into null.
        var canon = await CanonOrNullAsync(loc, target.OrderId, ct);
        if (canon == null)
            return new CompResult(CompOutcome.Offline);
        // RewriteItems works on the canonical items rather than the local buffer; null means the
        // line is not in the canon, reported as Gone.
        var items = PosLineComp.RewriteItems(canon, lineId, rule);
        if (items == null)
            return new CompResult(CompOutcome.Gone);
        var patch = new JsonObject
        {
            ["items"] = items,
            ["updatedAt"] = NowIso(),
        };
        // The approval goes into the patch under the line id, under the same rule-and-sub
        // condition as the draft path.
        if (rule != null
            && approval is { BySub.Length: > 0 } ap)
            PosLineComp.PutLineApprovals(patch,
                new JsonObject
                {
                    [lineId] = PosLineComp.ApprovalWire(ap),
                });
        // This copy of the lines, with the clamped rule, is used only to compute the new subtotal
        // for the manual discount. The buffer itself is not changed until the write succeeds.
        var lines = cur.Lines
            .Select(l => l.LineId == lineId
                ? l with { StaffMealRule = ClampRuleToQty(rule, l.Qty) }
                : l)
            .ToList();
        if (cur.ManualDiscount is { } mf)
        {
            // The manual discount is re-derived against the new subtotal with its approval fields
            // blanked, so the stored discount follows the comped subtotal.
            var drep = Garvora.Pos.Taking.PosCheckDiscount.OrderFields(
                mf with { ApprovalBySub = null, ApprovalTicket = null },
                Ticket.Subtotal(lines),
                cur.Currency);
            foreach (var kv in drep)
            {
                // posApprovals is skipped so the discount's approvals are not rewritten by a comp
                // change.
                if (kv.Key == "posApprovals") continue;
                // DeepClone is required because a JsonNode can have only one parent, and these
                // values already belong to drep.
                patch[kv.Key] = kv.Value?.DeepClone();
            }
        }
        SignalResult result;
        try
        {
            result = await _orders.Actions.UpdateOrderFieldsAsync(
                loc, target.OrderId, patch, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation propagates; any other exception is reported through OnError and
            // returned as Failed with its message.
            _o.OnError?.Invoke(ex, "line comp failed");
            return new CompResult(CompOutcome.Failed, ex.Message);
        }
        if (!result.Success)
            return new CompResult(CompOutcome.Failed,
                SyncErrorText(result.Error));
        // Applied to the freshest buffer x rather than cur, so edits made to other lines during
        // the write are kept.
        SetTaking(x => x with
        {
            Lines = x.Lines
                .Select(l => l.LineId == lineId
                    ? l with
                    {
                        StaffMealRule = ClampRuleToQty(rule, l.Qty),
                    }
                    : l)
                .ToList(),
        });
        LaunchRefresh(RefreshAfterAppend);
        // A "pending" delivery status is returned as Pending so callers can tell it apart from a
        // finished write.
        return new CompResult(result.DeliveryStatus == "pending"
            ? CompOutcome.Pending
            : CompOutcome.Done);
    }
}
