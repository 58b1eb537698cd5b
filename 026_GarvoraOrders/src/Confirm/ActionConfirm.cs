using System.Text.Json.Nodes;
using Garvora.Auth.Canon;
using Garvora.Core.Models;

namespace Garvora.Orders.Confirm;

/// <summary>Acknowledgement of an operator action judged against the order's canon.</summary>
public static class ActionConfirm
{
    /// <summary>
    /// Maps each kind of target to a verdict against the canon; targets of an unknown kind always
    /// read as Neutral. An item line the canon does not list reads as Older, never as Applied.
    /// </summary>
    public static CanonVerdict Verdict(ConfirmTarget target, OrderFile canon) => target switch
    {
        // Before, target and canon all go through the shared status normalization before comparison.
        ConfirmTarget.OrderStatus s => CanonConfirm.Verdict(Garvora.Orders.Logic.OrderStatuses.Normalize(s.Before), Garvora.Orders.Logic.OrderStatuses.Normalize(s.Target), Garvora.Orders.Logic.OrderStatuses.Normalize(canon.Status)),
        ConfirmTarget.ItemStatus i => canon.Items.FirstOrDefault(x => x.LineId == i.LineId) is { } it
            ? CanonConfirm.Verdict(NormalizeItemStatus(i.Before), NormalizeItemStatus(i.Target), NormalizeItemStatus(it.WorkflowStatus))
            : CanonVerdict.Superseded,
        ConfirmTarget.WaiterCallDismiss d => canon.WaiterCall is not { Active: true } ? CanonVerdict.Confirmed
            : d.BeforeTimestamp is { } was && canon.WaiterCall.Timestamp is { } now && now != was ? CanonVerdict.Superseded : CanonVerdict.Pending,
        ConfirmTarget.TableTransfer t => CanonConfirm.Verdict(t.BeforeQrCode?.ToUpperInvariant(), t.TargetQrCode.ToUpperInvariant(), canon.QrCode?.ToUpperInvariant()),
        _ => CanonVerdict.Pending,
    };

    /// <summary>An item whose workflow_status is absent reads as 'new'. Both sides of the comparison go through this.</summary>
    public static string NormalizeItemStatus(string? status) => string.IsNullOrWhiteSpace(status) ? "new" : status;

    /// <summary>The retryable reason each target gets.</summary>
    public static string UnconfirmedMessage(Garvora.Orders.Logic.OrdersText s, ConfirmTarget target, int orderNumber, string itemName) => target switch
    {
        ConfirmTarget.OrderStatus o => s.Format("UnconfirmedOrderStatus", ("status", OrderStatusLabel(s, o.Target)), ("n", orderNumber)),
        ConfirmTarget.ItemStatus i => s.Format("UnconfirmedItemStatus", ("status", ItemStatusLabel(s, i.Target)), ("item", string.IsNullOrWhiteSpace(itemName) ? i.LineId : itemName)),
        ConfirmTarget.WaiterCallDismiss => s.Format("UnconfirmedWaiterCall", ("n", orderNumber)),
        ConfirmTarget.TableTransfer t => t.Message,
        _ => "",
    };

    /// <summary>Localized target label via the shared status normalization. Unknown statuses keep their raw text.</summary>
    public static string OrderStatusLabel(Garvora.Orders.Logic.OrdersText s, string status) => Garvora.Orders.Logic.OrderStatuses.Normalize(status) switch
    {
        "in_progress" => s["StatusInProgress"],
        "awaiting_pickup" => s["StatusAwaitingPickup"],
        "pending" => s["StatusPending"],
        "completed" => s["StatusCompleted"],
        "cancelled" => s["StatusCancelled"],
        "paid" => s["StatusPaid"],
        "new" => s["StatusNew"],
        _ => status,
    };

    /// <summary>
    /// Item statuses go through NormalizeItemStatus, so a blank status gets the 'new' label; an
    /// unknown status keeps its raw text.
    /// </summary>
    public static string ItemStatusLabel(Garvora.Orders.Logic.OrdersText s, string status) => NormalizeItemStatus(status) switch
    {
        "new" => s["StateNew"],
        "accepted" => s["StateAccepted"],
        "preparing" => s["StatePreparing"],
        "ready" => s["StateReady"],
        "served" => s["StateServed"],
        "paid" => s["StatePaid"],
        "rejected" => s["StateRejected"],
        "cancelled" => s["StateCancelled"],
        _ => status,
    };

    /// <summary>The UNCONFIRMED notice a rejected action leaves over its order, or null when the action was not rejected.</summary>
    public static UnconfirmedNotice? RejectedActionNotice(bool enabled, bool sent, SignalResult res, string id, OrderSummary o, string message, Action retry)
        => enabled && sent && !res.Success ? new UnconfirmedNotice(id, o.OrderId, o.OrderNumber, message, retry) : null;
}
