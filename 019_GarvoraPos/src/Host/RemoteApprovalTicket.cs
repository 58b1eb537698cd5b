/*
 * Builds the context that a remote approval request carries: a compact JSON bind object with order
 * id, revision, discount and lines, plus a readable snapshot for display. Context reads the live
 * taking screen and joins sent and pending lines; OrderContext reads a stored order file and
 * carries no snapshot. Both report revision 0 when there is no order.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.Orders.Taking;
using Garvora.Pos.Controller;
using Garvora.Pos.Taking;

namespace Garvora.Pos.Host;

/// <summary>Строит context + bind_result_digest для approval с устройства.</summary>
public static class RemoteApprovalTicket
{
    public static RemoteApprovalContext Context(
        TakingUi t,
        long revision,
        string? orderDomain,
        RemoteApprovalScope scope)
    {
        var summary = t.TargetOrder;
        // Sent lines come first, then pending ones, and the bind array keeps that order.
        var allLines = t.SentLines.Concat(t.Lines).ToList();
        var linesArr = new JsonArray();
        foreach (var l in allLines)
            linesArr.Add(new JsonArray
            {
                JsonValue.Create(l.LineId),
                JsonValue.Create(l.Quantity),
                JsonValue.Create(l.UnitPrice),
                JsonValue.Create(l.WorkflowStatus),
            });

        // With no manual discount, "d" is JSON null, so the key is present either way.
        var discObj = t.ManualDiscount is { } d
            ? new JsonArray { JsonValue.Create(d.Type), JsonValue.Create(d.Value) }
            : null;

        // Without a target order, "o" is an empty string and "r" is 0, whatever revision was
        // passed in.
        var bind = new JsonObject
        {
            ["o"] = summary?.OrderId ?? "",
            ["r"] = summary is null ? 0L : revision,
            ["d"] = discObj,
            ["l"] = linesArr,
        };

        // The snapshot drops cancelled lines and lists at most 80. The total below sums every
        // non-cancelled line, so with 90 such lines it covers ten lines that are not shown.
        var snapLines = allLines
            .Where(l => l.WorkflowStatus != "cancelled")
            .Take(80)
            .Select(l => new RemoteApprovalSnapshotLine(
                l.Name,
                l.Quantity,
                Math.Round(l.LineTotal, 2)))
            .ToList();
        var snapTotal = allLines
            .Where(l => l.WorkflowStatus != "cancelled")
            .Sum(l => l.LineTotal);
        var snapshot = new RemoteApprovalSnapshot(
            snapLines,
            Math.Round(snapTotal, 2),
            string.IsNullOrWhiteSpace(t.Currency) ? null : t.Currency);

        // The order number is sent as an invariant-culture string only when it is above 0;
        // otherwise it is null.
        return new RemoteApprovalContext(
            summary?.OrderId,
            orderDomain,
            summary is { OrderNumber: > 0 } sum
                ? sum.OrderNumber.ToString(CultureInfo.InvariantCulture)
                : null,
            summary is null ? 0L : revision,
            scope,
            bind,
            snapshot);
    }

    public static RemoteApprovalContext OrderContext(
        string? orderId,
        OrderFile? canon,
        string? orderDomain,
        RemoteApprovalScope scope)
    {
        // A missing file or a blank id gives an empty context that keeps only the scope.
        if (canon is null || string.IsNullOrWhiteSpace(orderId))
            return new RemoteApprovalContext(null, null, null, 0L, scope, null, null);
        var rev = canon.OrderRevision ?? 0;
        var linesArr = new JsonArray();
        // Unlike Context, these entries use TotalPrice, keep cancelled lines and turn a missing
        // status into "". No "d" key is written.
        foreach (var l in canon.Items)
            linesArr.Add(new JsonArray
            {
                JsonValue.Create(l.LineId),
                JsonValue.Create(l.Quantity),
                JsonValue.Create(l.TotalPrice),
                JsonValue.Create(l.WorkflowStatus ?? ""),
            });
        var bind = new JsonObject
        {
            ["o"] = orderId,
            ["r"] = rev,
            ["l"] = linesArr,
        };
        return new RemoteApprovalContext(
            orderId,
            orderDomain,
            canon.OrderNumber is { } n && n > 0 ? n.ToString(CultureInfo.InvariantCulture) : null,
            rev,
            scope,
            bind,
            null);
    }

    /// <summary>Скидка чека → approval_percent.</summary>
    public static RemoteApprovalScope CheckDiscount(PosCheckDiscountRule rule, double baseSum) =>
        new(null, RemoteApprovalFingerprint.ApprovalPct(
            PosCheckDiscount.PercentOf(rule, baseSum),
            rule.Type == "pct" ? 0 : 1));
}
