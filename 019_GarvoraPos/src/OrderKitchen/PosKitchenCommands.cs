using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Orders.Taking;

namespace Garvora.Pos.OrderKitchen;

// The kitchen-ticket group, DATA ONLY (command spine on the Order page). All commands need
// the taking screen with a kitchen screen; rush shows only on an eligible order, reprint only
// with a connected kitchen.

public static class PosKitchenCommands
{
    public static class Facts
    {
        public const string Screen = "kitchen.screen";
        public const string Connected = "kitchen.connected";
        public const string RushAvailable = "kitchen.rushAvailable";
        public const string RushOn = "kitchen.rushOn";
        public const string ReprintReady = "kitchen.reprintReady";
        public const string ComboTarget = "kitchen.comboTarget";
    }

    /// <summary>
    /// Every rule hides its command unless this holds, so no kitchen command shows outside the
    /// taking screen with a kitchen screen.
    /// </summary>
    static bool On(PosCommandContext c) => c.Taking && c.Has(Facts.Screen);

    /// <summary>
    /// ReprintReady is true only when WhyOff finds no reason, so the rule reflects every check
    /// there.
    /// </summary>
    public static PosCommandContext WithFacts(PosCommandContext c, TakingUi t, PosKitchenSetup kitchen, bool comboTarget) =>
        c.With(Facts.Connected, kitchen.Connected(t.Location?.Id))
         .With(Facts.RushAvailable, PosKitchenRush.Available(t, kitchen))
         .With(Facts.RushOn, t.KitchenRush)
         .With(Facts.ReprintReady, PosKitchenReprint.WhyOff(t) == PosKitchenReprint.Why.None)
         .With(Facts.ComboTarget, comboTarget);

    /// <summary>
    /// A null state hides the command, and a state with false shows it disabled. Rush is hidden
    /// when unavailable and disabled while the ticket is busy. Reprint is hidden without a
    /// connection and disabled until reprint is ready.
    /// </summary>
    public static IReadOnlyList<PosCommandRule> Rules { get; } =
    [
        new("rush", c => !On(c) || !c.Has(Facts.RushAvailable) ? null
            : new PosCommandState("rush", !c.TicketBusy)),
        new("kitchenReprint", c => !On(c) || !c.Has(Facts.Connected) ? null
            : new PosCommandState("kitchenReprint", c.Has(Facts.ReprintReady))),
        new("comboConfigure", c => !On(c) ? null
            // Validity-only facts here: a combo target is selected and the ticket is not busy.
            : new PosCommandState("comboConfigure", c.Has(Facts.ComboTarget) && !c.TicketBusy)),
    ];
}

// Reprint eligibility: the saved order recalled, no unsaved edits, at least one sent line,
// nothing mid-flight. The PIN gate applies only when reprint needs approval.
public static class PosKitchenReprint
{
    public enum Why
    {
        None,
        Busy,        // a send/payment is in flight (Dirty would otherwise say "unsaved")
        NoOrder,     // the new-order card — nothing on the guest's check yet
        Dirty,       // unsaved edits
        NothingSent, // no saved line is eligible for the kitchen ticket
    }

    /// <summary>
    /// Held, companion and open-amount lines, lines with zero quantity and cancelled or rejected
    /// lines never go on a reprinted ticket.
    /// </summary>
    public static IReadOnlyList<TicketLine> Lines(TakingUi t) =>
    [
        .. t.SavedLines.Where(l =>
            !l.Held && !l.IsCompanion && !l.IsOpenAmount && l.Quantity > 0
            && l.WorkflowStatus is not ("cancelled" or "rejected")),
    ];

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so a draft counts only once it has lines, while any
    /// changed field counts on its own.
    /// </summary>
    public static bool Dirty(TakingUi t) =>
        t.DraftMode && t.Lines.Count > 0 || t.FieldsChanged || t.TabNameChanged || t.OrderTypeChanged;

    public static Why WhyOff(TakingUi t)
    {
        // The order of checks decides which reason is shown: busy comes before missing order, and
        // a missing order before dirty.
        if (t.Submitting) return Why.Busy;
        if (t.TargetOrder is null) return Why.NoOrder;
        if (Dirty(t)) return Why.Dirty;
        return Lines(t).Count == 0 ? Why.NothingSent : Why.None;
    }

    /// <summary>
    /// A null setting means no approval is needed.
    /// </summary>
    public static bool NeedsPin(bool? reprintNeedsApproval) => reprintNeedsApproval == true;
}
