using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.Orders.Taking;
using Garvora.Pos.Money.Comp;

namespace Garvora.Pos.Controller;

public sealed partial class PosOrderController
{
    /// <summary>
    /// Puts one ticket line on the house (<paramref name="rule"/> from <see cref="PosLineComp.Rule"/>) or takes the comp
    /// off (null). A line of a new ticket or a draft changes on the ticket, its approval kept for the order's create; a
    /// line of a saved order is rewritten in the stored order (<see cref="PosLineComp.RewriteItems"/>) with its approval,
    /// and changes on the ticket once the order has taken it.
    /// </summary>
    public async Task<CompResult> SetLineCompAsync(string lineId, JsonObject? rule, Garvora.Pos.Money.ReceiptApproval? approval,
        CancellationToken ct = default)
    {
        var cur = T;
        if (cur.Submitting || cur.Location == null)
            return new CompResult(CompOutcome.Nothing);
        var line = cur.Lines.Concat(cur.SavedLines).FirstOrDefault(l => l.LineId == lineId);
        if (line == null || line.IsCompanion)
            return new CompResult(CompOutcome.Nothing);
        // A null rule clears a comp, which is allowed even on a line that is no longer eligible.
        if (rule != null && !PosLineComp.Eligible(line))
            return new CompResult(CompOutcome.Gone);
        if (cur.TargetOrder == null || cur.DraftMode && cur.Lines.Any(l => l.LineId == lineId))
        {
            SetTaking(x => x with { Lines = [.. x.Lines.Select(l => l.LineId == lineId ? l with { LineDiscount = rule } : l)] });
            lock (_compApprovals)
            {
                // An approval is kept only when a comp is set and BySub is non-empty. Clearing a
                // comp drops any stored approval.
                if (rule != null && approval is { BySub.Length: > 0 })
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
            return new CompResult(CompOutcome.NoAccess, _orders.NoStaffAccessText);
        var folder = _orders.OrderFolder(target.LocationId);
        var canon = await CanonOrNullAsync(folder, target.OrderId, ct);
        if (canon == null)
            return new CompResult(CompOutcome.Offline);
        // A null result means the line is not in the stored order.
        var items = PosLineComp.RewriteItems(canon, lineId, rule);
        if (items == null)
            return new CompResult(CompOutcome.Gone);
        var patch = new JsonObject { ["items"] = items, ["updatedAt"] = NowIso() };
        if (rule != null && approval is { BySub.Length: > 0 } ap)
            PosLineComp.PutLineApprovals(patch, new JsonObject { [lineId] = PosLineComp.ApprovalWire(ap) });
        SignalResult result;
        try
        {
            result = await _orders.Actions.UpdateOrderFieldsAsync(folder, target.OrderId, patch, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _o.OnError?.Invoke(ex, "line comp failed");
            return new CompResult(CompOutcome.Failed, ex.Message);
        }
        if (!result.Success)
            return new CompResult(CompOutcome.Failed, SyncErrorText(result.Error));
        // Rebuilt from the current lines, so edits made during the await are kept.
        SetTaking(x => x with
        {
            Lines = [.. x.Lines.Select(l => l.LineId == lineId ? l with { LineDiscount = rule } : l)],
            SentLines = [.. x.SentLines.Select(l => l.LineId == lineId ? l with { LineDiscount = rule } : l)],
        });
        LaunchRefresh(RefreshAfterAppend);
        return new CompResult(result.DeliveryStatus == "pending" ? CompOutcome.Queued : CompOutcome.Done);
    }
}
