using System.Text.Json.Nodes;
using Garvora.Orders.Taking;
using Garvora.Pos.Money;

namespace Garvora.Pos.Taking;

/// the per-line More menu: which actions a ticket line offers, the
/// workflow transitions per take shape, and their state and action labels.
public static partial class PosLineMore
{
    /// <summary>
    /// both "cancelled" and "rejected" count as cancelled; a null or blank status never does.
    /// </summary>
    public static bool Cancelled(TicketLine l)
        => l.WorkflowStatus is "cancelled" or "rejected";

    // the More menu switch: open bill, hall admin rights, line not cancelled.
    private static bool WorkflowOn(PosLineMoreFacts f)
        => f.OpenBill && f.CanHallAdmin && !f.Cancelled;

    // in product order: Details, Prepare ahead, Status, Discount, Note.
    public static IReadOnlyList<PosLineMoreItem> Items(PosLineMoreFacts f)
    {
        List<PosLineMoreItem> list = [];
        // details need a known item but not the workflow switch, so they stay available without an
        // open bill or hall admin rights.
        if (!f.Cancelled && f.ItemKnown) list.Add(PosLineMoreItem.Info);
        // prepare ahead also needs the line to be held and already saved.
        if (WorkflowOn(f) && f.Held && f.Saved) list.Add(PosLineMoreItem.PrepAhead);
        if (WorkflowOn(f)) list.Add(PosLineMoreItem.Workflow);
        // the two discount items are exclusive: a line that already has a discount offers removal
        // instead of a second one.
        if (f.CanDiscount && !f.Cancelled)
            list.Add(f.HasLineDiscount ? PosLineMoreItem.DiscountRemove : PosLineMoreItem.Discount);
        if (f.LineNotes && !f.Cancelled) list.Add(PosLineMoreItem.Note);
        // the order of the adds is the menu order, so reordering them reorders the menu.
        return list;
    }

    // the row's More button is hidden when the menu would be empty.
    public static bool Shown(PosLineMoreFacts f) => Items(f).Count > 0;

    // the wire key is carried with each transition; labels are looked up
    // from it via ActionLabel.
    public static IReadOnlyList<PosLineTransition> Transitions(string status, bool table)
    {
        // paid, rejected, cancelled and any unknown status fall to an empty list, so they offer no
        // moves.
        PosLineTransition T(string to, string key, string style) => new(to, key, style);
        return !table
            ? status switch
            {
                // gastro has no preparing or ready state; an accepted
                // line is served directly.
                "new" => [T("accepted", "actionAccept", "primary"), T("cancelled", "actionCancel", "danger")],
                "accepted" => [T("served", "actionServe", "success"), T("rejected", "actionReject", "danger")],
                "served" => [T("paid", "actionMarkPaid", "success")],
                _ => [],
            }
            : status switch
            {
                // the full chain: accept, prepare, ready, serve, pay.
                "new" => [T("accepted", "actionAccept", "primary"), T("cancelled", "actionCancel", "danger")],
                "accepted" => [T("preparing", "actionStartPreparing", "primary"), T("rejected", "actionReject", "danger")],
                "preparing" => [T("ready", "actionMarkReady", "success"), T("rejected", "actionReject", "danger")],
                "ready" => [T("served", "actionServe", "success"), T("rejected", "actionReject", "danger")],
                "served" => [T("paid", "actionMarkPaid", "success")],
                _ => [],
            };
    }

    /// <summary>
    /// a null, empty or whitespace status reads as "new", so such a line is offered accept and
    /// cancel.
    /// </summary>
    public static string Status(TicketLine l)
        => string.IsNullOrWhiteSpace(l.WorkflowStatus) ? "new" : l.WorkflowStatus!;

    /// <summary>
    /// an unknown status falls back to its raw wire value instead of failing.
    /// </summary>
    public static string StateLabel(PosLineMoreTexts t, string status) => status switch
    {
        "new" => t.StateNew,
        "accepted" => t.StateAccepted,
        "preparing" => t.StatePreparing,
        "ready" => t.StateReady,
        "served" => t.StateServed,
        "paid" => t.StatePaid,
        "rejected" => t.StateRejected,
        "cancelled" => t.StateCancelled,
        _ => status,
    };

    // keyed by the wire key carried alongside the label — never a label match.
    public static string ActionLabel(PosLineMoreTexts t, string key) => key switch
    {
        "actionAccept" => t.ActionAccept,
        "actionStartPreparing" => t.ActionStartPreparing,
        "actionMarkReady" => t.ActionMarkReady,
        "actionServe" => t.ActionServe,
        "actionMarkPaid" => t.ActionMarkPaid,
        "actionReject" => t.ActionReject,
        "actionCancel" => t.ActionCancel,
        _ => key,
    };

    // only an amount without a pct opens the amount window; {amount, pct}
    // opens the pct window.
    public static string WindowType(JsonObject? lineDiscount)
        => lineDiscount?["amount"] != null && lineDiscount["pct"] == null ? "amount" : "pct";
}
