using Garvora.Orders.Logic;
using Garvora.Orders.Taking;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;

namespace Garvora.Pos.OrderLifecycle;

/// <summary>Commands for an order that went wrong: cancel, reopen a closed
/// order, complete without taking payment, and the order's risk history.</summary>
public static class PosLifecycleCommands {
    public static class Facts {
        public const string Screen = "life.screen";
        public const string Closed = "life.closed";              // current order is closed
        public const string CancelledOrder = "life.cancelled";   // current order is cancelled
        public const string AnyLines = "life.anyLines";          // any live line in cart or existing order
        public const string ClosedOrders = "life.closedOrders";  // there are closed orders to reopen
        public const string Manager = "life.manager";            // owner or manager session
    }

    /// <summary>
    /// Every lifecycle command is hidden unless an order is being taken on the lifecycle screen.
    /// </summary>
    static bool On(PosCommandContext c) => c.Taking && c.Has(Facts.Screen);

    /// <summary>Owner or manager role.</summary>
    public static bool IsManagerRole(string? role) => role is "owner" or "manager";

    /// <summary>Why a visible lifecycle command is locked. Busy outranks the
    /// rest; closed outranks no-lines (cancelling a closed order is nonsense,
    /// not a matter of lines).</summary>
    public static Why WhyOff(string id, PosCommandContext c) => id switch {
        "cancelOrder" =>
            !c.TicketBusy
                ? c.Has(Facts.Closed) || c.Has(Facts.CancelledOrder) ? Why.Closed
                : c.HasOrderAny || c.HasLines ? Why.None
                : Why.NoLines
            : Why.Busy,
        "reopen" =>
            c.TicketBusy ? Why.Busy
                : !c.Online ? Why.Offline
                : c.Has(Facts.Closed) || c.Has(Facts.ClosedOrders) ? Why.None
                : Why.NothingToReopen,
        "completeNoPayment" =>
            !c.TicketBusy ? c.Has(Facts.Closed) ? Why.Closed
                : !c.Has(Facts.AnyLines) ? Why.NoLines : Why.None
            : Why.Busy,
        // statistics is a navigation that needs the network.
        "riskHistory" =>
            c.Online ? Why.None : Why.Offline,
        _ => Why.None,
    };

    /// <summary>
    /// Only None enables a command. A cancelled order reports Closed for cancel, while reopen also
    /// needs the network. Cancel accepts an existing order with no lines, but
    /// complete-without-payment needs a live line.
    /// </summary>
    public enum Why { None, Offline, Busy, NoLines, Closed, NothingToReopen }

    public static PosCommandContext WithFacts(PosCommandContext c, TakingUi t,
        int closedOrders, bool manager) {
        var currentStatus = t.TargetOrder?.Status;
        // With no target order, any cart line counts, whatever its status. With one, saved lines
        // count, plus cart lines only in draft mode, and cancelled or rejected lines never count.
        var w = c.With(Facts.Closed, t.TargetOrder is not null && PosOrderLifecycle.IsClosed(currentStatus))
            .With(Facts.CancelledOrder, t.TargetOrder is not null && OrderStatuses.Normalize(currentStatus) == "cancelled")
            .With(Facts.AnyLines, t.TargetOrder is null ? t.Lines.Count > 0
                : t.SavedLines.Concat(t.DraftMode ? t.Lines : []).Any(l =>
                    l.WorkflowStatus is not "cancelled" and not "rejected"))
            .With(Facts.ClosedOrders, closedOrders > 0)
            .With(Facts.Manager, manager);
        return w;
    }

    /// <summary>
    /// A rule returning null hides the command, and a false state shows it disabled. Reopen also
    /// needs hall-admin rights. Risk history needs an existing order and a manager session.
    /// </summary>
    public static IReadOnlyList<PosCommandRule> Rules { get; } = new[] {
        // Reachability, not completability: an order with no live lines can
        // still be cancelled.
        new PosCommandRule("cancelOrder", c =>
            On(c) ? new PosCommandState("cancelOrder", WhyOff("cancelOrder", c) == Why.None) : null),
        new PosCommandRule("reopen", c =>
            On(c) && c.CanHallAdmin ? new PosCommandState("reopen", WhyOff("reopen", c) == Why.None) : null),
        new PosCommandRule("completeNoPayment", c =>
            On(c) ? new PosCommandState("completeNoPayment", WhyOff("completeNoPayment", c) == Why.None) : null),
        new PosCommandRule("riskHistory", c =>
            On(c) && c.HasOrderAny && c.Has(Facts.Manager) ? new PosCommandState("riskHistory", WhyOff("riskHistory", c) == Why.None) : null),
    };
}
