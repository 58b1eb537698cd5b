using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Linq;
using Garvora.Orders.Taking;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;

namespace Garvora.Pos.Taking;

/// <summary>
/// The order-ticket blocks a node can turn on or off (<see cref="PosPcCommands"/>)
/// plus the tip helpers.
/// </summary>
public static class PosTicketBlocks
{
    // -- on/off flags ----------------------------------------------------

    /// <summary>
    /// Block presence at the ticket follows the layout: a node with a layout
    /// arranges the blocks itself; a node without one shows every block.
    /// </summary>
    public static bool WebBlockOrder(PosViewSettings view) => view.Screen.HasLayout;

    /// <summary>
    /// The dine-in guest chip: the guests option on, the node's own show flag,
    /// normal service mode, a dine-in order, and — when a layout governs the
    /// ticket — the layout shows "guestAssign".
    /// </summary>
    public static bool GuestAssignOn(TakingUi ui, bool guestsOption,
        PosServiceMode mode) =>
        guestsOption && ui.View.ShowGuestAssign &&
        mode == PosServiceMode.Table && ui.OrderType == "dine-in" &&
        !(ui.View.Screen.HasLayout && !ui.View.Screen.Shows("guestAssign"));

    /// <summary>The number shown in the guest chip: the guest bar's next
    /// person (fresh now, a person 2 arrives → "3").</summary>
    public static int NextGuest(int barCount) => Math.Max(0, barCount) + 1;

    /// <summary>
    /// The per-guest bill shows as soon as the guest bar holds anyone.
    /// </summary>
    public static bool GuestBillOn(int barCount) => barCount > 0;

    /// <summary>The sent-line lock: saved lines stay visible but
    /// unchangeable.</summary>
    public static bool SentLockOn(PosViewSettings view) => PosPcCommands.Shown(view, "sentLock", false);

    // -- sent/lock semantics -----------------------------------------------

    /// <summary>Sent/lock mark for a ticket line. Only a saved order is marked;
    /// a line added in this session stays unmarked. A user allowed to administer
    /// the hall sees the line as sent, everyone else as locked.</summary>
    public static PosSentLineMark LineMark(bool on, bool hasOrder,
        bool addedThisSession, bool canHallAdmin) =>
        LineMark(on, hasOrder, addedThisSession, canHallAdmin, false);

    /// <summary>As above; a pre-checked order marks every line, also those
    /// added in this session.</summary>
    public static PosSentLineMark LineMark(bool on, bool hasOrder,
        bool addedThisSession, bool canHallAdmin, bool precheck)
    {
        // This check runs first, so even a pre-check never marks lines of an order that has not
        // been saved.
        if (!on || !hasOrder) return PosSentLineMark.None;
        // A pre-check overrides the session exemption, so once the bill is printed even freshly
        // added lines are marked.
        if (addedThisSession && !precheck) return PosSentLineMark.None;
        // The choice only affects the shown mark. Both Sent and Locked mean the line was saved.
        return canHallAdmin ? PosSentLineMark.Sent : PosSentLineMark.Locked;
    }

    /// <summary>Line+total signature for the pre-check hold: "id:qty:total"
    /// joined by ";", then "|" and the ticket discount amount, so a discount
    /// change breaks the hold the same as any line change.
    /// ("0.00" invariant — comparisons must not wobble with a locale swap.)</summary>
    public static string BillPrint(TakingUi t)
    {
        // Quantities keep at most three decimals and totals are cut to cents, so differences below
        // those steps leave the signature unchanged. The invariant culture keeps the dot decimal
        // mark regardless of the device locale.
        var b = string.Join(";", t.Lines.Select(l => string.Create(CultureInfo.InvariantCulture,
            $"{l.LineId}:{l.Quantity:0.###}:{l.LineTotal:0.00}")));
        return b + "|" + t.CheckDiscountAmount.ToString("0.00", CultureInfo.InvariantCulture);
    }

    /// <summary>The hold is real only for an existing TargetOrder with the still-current
    /// BillPrint.</summary>
    public static bool PrecheckHolds(TakingUi t) =>
        t.TargetOrder != null
        && !(string.IsNullOrEmpty(t.PrecheckAt))
        && t.PrecheckBill != null
        && BillPrint(t) == t.PrecheckBill;

    /// <summary>The locked quantity cell: "×" plus the quantity, invariant.</summary>
    public static string LockedQty(double quantity) =>
        "×" + quantity.ToString("0.###", CultureInfo.InvariantCulture);

    // -- tip --------------------------------------------------------------

    /// <summary>The tip percent chips: the location's own, else the fallback.</summary>
    public static IReadOnlyList<int> TipPresets(IReadOnlyList<int>? location) =>
        location == null || location.Count <= 0 ? TipFallback : location;

    /// <summary>Tips show when switched on, for a non-delivery order with lines.</summary>
    public static bool TipsOn(TakingUi ui) =>
        PosPcCommands.Shown(ui.View, "tips", false) && ui.OrderType != "delivery" &&
        ui.Lines.Count > 0;

    /// <summary>Tip amount for the bill: Custom → the typed amount (≤0 → none);
    /// percent → % of the subtotal; None/incomplete → 0.</summary>
    public static double TipAmount(PosTicketTip tip, double subtotal) => tip switch
    {
        { Custom: true } => Math.Max(0d, ParseMoney(tip.CustomText)),
        { Percent: { } p } when p > 0 && subtotal > 0 =>
            Math.Round(subtotal * p / 100d, 2, MidpointRounding.AwayFromZero),
        _ => 0d,
    };

    /// <summary>Folding a percent chip: same chip → none; other → that chip.</summary>
    public static PosTicketTip TogglePercent(PosTicketTip cur, int pct) =>
        cur is { Custom: false, Percent: var p } && p == pct ? PosTicketTip.None
        : new PosTicketTip(Percent: pct);

    /// <summary>Folding the Custom chip: nothing → free field; it → none.</summary>
    public static PosTicketTip ToggleCustom(PosTicketTip cur) =>
        cur.Custom ? PosTicketTip.None : new PosTicketTip(Custom: true);

    /// <summary>A typed amount, comma or dot as decimal mark; anything else → 0.</summary>
    private static double ParseMoney(string? s) =>
        double.TryParse((s ?? "").Replace(',', '.'), NumberStyles.Float,
            CultureInfo.InvariantCulture, out var v) && double.IsFinite(v) ? v : 0d;

    // -- overdue-table timer ----------------------------------------------

    /// <summary>The "tableTimer" switch (off by default), for a saved dine-in
    /// order in normal service mode.</summary>
    public static bool TableTimerOn(TakingUi ui, PosServiceMode mode) =>
        PosPcCommands.Shown(ui.View, "tableTimer", false) && mode == PosServiceMode.Table &&
        ui.OrderType == "dine-in" && ui.TargetOrder != null;

    /// <summary>Parse the persisted appearance JSON and apply the defaulting
    /// rule (0 = timer off).</summary>
    public static int TableIdleMinutes(string? appearanceJson)
    {
        double? raw = null;
        // Malformed JSON must not break the ticket screen, so a parse error falls back to the same
        // path as a missing value.
        try
        {
            // A root that is not an object, or a key holding JSON null, leaves raw null.
            if (!string.IsNullOrWhiteSpace(appearanceJson) &&
                JsonNode.Parse(appearanceJson) is JsonObject o &&
                o["tableIdleMinutes"] is JsonValue v)
            {
                // Both a JSON number and a numeric string are accepted, the string parsed
                // invariantly. Booleans, objects and unparsable strings leave raw null, the same
                // as a missing key.
                raw = v.GetValueKind() switch
                {
                    JsonValueKind.Number                                   => v.GetValue<double>(),
                    JsonValueKind.String when double.TryParse(
                        v.GetValue<string>(), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out var d)           => d,
                    _ => null,
                };
            }
        }
        catch (JsonException) { raw = null; }
        // Null here means "no usable setting". The defaulting, including 0 for timer off, is left
        // to IdleMinutes.
        return PosOpenBills.IdleMinutes(raw);
    }

    /// <summary>The full timer line, clock first (seated time, then idle time).</summary>
    public static string TableTimerLabel(PosBillTimer tm) =>
        $"⏱ {PosOpenBills.MinutesShort(tm.SeatedMin)} · {PosOpenBills.MinutesShort(tm.IdleMin)}";

    // -- the guests + status rows ---------------------------------------

    /// <summary>The ticket block ids in their default order.</summary>
    public static IReadOnlyList<string> WebOrder { get; } = [
        "guestAssign", "upsell", "ticketLines", "sentLock", "delivery",
        "handoff", "allergy", "orderNote", "tips", "favoriteDock"];

    /// <summary>The guest row: enabled ids in the "guests" row order.</summary>
    public static IReadOnlyList<string> GuestsRow(PosScreenView screen,
        IReadOnlySet<string> on) =>
        PosScreenBlocks.RowOrder(screen.RowOrder("guests"), "guests")
            .Where(on.Contains).ToList();

    /// <summary>The status row: enabled ids in the "status" row order.</summary>
    public static IReadOnlyList<string> StatusRow(PosScreenView screen,
        IReadOnlySet<string> on) =>
        PosScreenBlocks.RowOrder(screen.RowOrder("status"), "status").Where(on.Contains).ToList();

    // -- the adaptive-dock layout -----------------------------------------

    /// <summary>Dock labels show when the dock width is unknown (≤0) or has
    /// room for them: 42×16 px on touch, 28×16 px otherwise.</summary>
    public static bool DockLabels(double dockWidth, bool touch) =>
        !(dockWidth > 0) || dockWidth >= (touch
            ? 42 /*touch button*/ * 16
            : 28 /*pc button*/ * 16);

    /// <summary>The label's leading icon alone: a label opening with
    /// "emoji␣words" gives the emoji; a plain-word label comes back whole.
    /// Output only — never persisted.</summary>
    public static string IconOnly(string label)
    {
        // A null label is treated as empty, and surrounding spaces are dropped before the split.
        var s = (label ?? "").Trim();
        // Only the first space splits the label, so "🍕 Hot dog" gives "🍕" as the head.
        var sp = s.IndexOf(' ');
        // A label without a space, including an empty one, comes back as is. After the trim a
        // space can never be the first character.
        if (sp <= 0) return s;
        var head = s[..sp];
        // A head with any letter or digit counts as a word, so "🍕 Pizza" gives "🍕" while "Hot
        // dogs" and "2 for 1" come back whole.
        return head.Any(char.IsLetterOrDigit) ? s : head;
    }

    /// <summary>Tip percent chips when the location sets none.</summary>
    public static IReadOnlyList<int> TipFallback { get; } = [5, 10, 15];
}
