/*
 * Decides, for each button id a screen layout names, whether the button appears at all and whether
 * it is enabled. A fixed set of built-in ids is answered by the switch in State from flags on a
 * PosCommandContext. Every other id is looked up among the rules gathered from the feature command
 * groups, and that rule's own State answers it. WithTicket copies a context and fills in its
 * ticket-derived flags from the current taking screen and service mode, and the switch arms read
 * those flags. Zone walks a layout zone's id order, drops ids this build does not support, and
 * keeps only the non-null states.
 */
using System.Collections.Generic;
using System.Linq;
using Garvora.Pos.Controller;
using Garvora.Pos.Taking;
using Garvora.Pos.Host;
using Garvora.Pos.Service.Parcels;
using Garvora.Pos.Money.NetworkReturn;
using Garvora.Pos.Taking.LineStaff;
using Garvora.Pos.Service.School;
using Garvora.Pos.Money.TaxFree;
using Garvora.Pos.Service.Training;
using Garvora.Pos.Money.Comp;
using Garvora.Pos.OrderLifecycle;
using Garvora.Pos.Money.Advance;
using Garvora.Pos.Money.Membership;
using Garvora.Pos.Money.Layaway;
using Garvora.Pos.Hall.Timeline;
using Garvora.Pos.OrderKitchen;
using Garvora.Pos.Service.KitchenPause;
using Garvora.Pos.Service.AdScreen;
using Garvora.Pos.Service.PrintQueue;
using Garvora.Pos.Service.LastCaller;
using Garvora.Pos.Service.WebLinks;
using Garvora.Pos.Service.StockTools;
using Garvora.Pos.Money.GiftReceipt;
using Garvora.Pos.Service.QuickMenu;
using Garvora.Pos.Service.Keypad;
using Garvora.Pos.Service.Arrange;
using Garvora.Pos.DaySummary;
using Garvora.Pos.Service.LabelPrint;
using Garvora.Pos.Money.GiftCardLoad;
using Garvora.Pos.Money.StoreCredit;
using Garvora.Pos.Money.FreePrice;
using Garvora.Pos.Money.PaymentAdjust;
using Garvora.Pos.Money.PayLink;
using Garvora.Pos.Money.FiscalFirst;
using Garvora.Pos.Service.FeatureCommands;
using Garvora.Pos.ManagerAssist;
using Garvora.Pos.Hall.Waitlist;
using Garvora.Pos.TimeClock;
using Garvora.Pos.Money;
using Garvora.Pos.Service.OrderReady;
using Garvora.Pos.Service.StockReserve;
using Garvora.Pos.Service.Appointments;

namespace Garvora.Pos.Catalog;

/// <summary>
/// One layout zone of the screen.
/// </summary>
public sealed record PosScreenZone(string Id, string Kind, bool FullOrder, string? Accepts = null, IReadOnlyList<string>? Except = null);

/// <summary>
/// One workspace button in the catalog.
/// </summary>
public sealed record PosScreenElement(string Id, string Kind, IReadOnlyList<string> Zones, string DefaultZone, string? Flag = null, string? FlagOn = null, bool Required = false, string? Requires = null, bool Optional = false);

/// <summary>The layout catalog: zones and command states.</summary>
public static class PosScreenCommands
{
    /// <summary>
    /// Feature command groups whose rules extend the built-in switch. Static field initializers run
    /// in textual order, so this field must stay above GroupRules, which reads it; moved below, it
    /// would still be null when GroupRules flattens it. The list order also sets the order in which
    /// group ids are appended to Supported.
    /// </summary>
    static readonly IReadOnlyList<IReadOnlyList<PosCommandRule>> Groups =
    [
        PosPcCommands.Rules, PosKeypadCommands.Rules, PosArrangeCommands.Rules, PrintQueueCommand.Rules,
        WebLinksCommand.Rules, AdScreenCommand.Rules, DaySummaryCommands.Rules, ManagerAssistCommands.Rules, WaitlistCommands.Rules, PosTimeClock.Rules, EqualSplitCommands.Rules, QrPayCommands.Rules, BnplPayCommands.Rules, PosParcelHandover.Rules, PosStockReserve.Rules, PosAppointmentCheckout.Rules,
        PosNetworkReturn.Rules, PosSkuPickCommands.Rules, PosSerialCommands.Rules, PosSchoolPay.Rules, PosTaxFree.Rules, Hotel.RoomCharge.Rules, Hotel.BarPreauth.Rules,
        PosCompCommands.Rules, PosLifecycleCommands.Rules, PosAdvanceCommands.Rules, PosMembershipSaleCommands.Rules, PosLayawayCommands.Rules, PosHallTimelineCommands.Rules,
        PosKitchenCommands.Rules, KitchenPauseCommand.Rules, LastCallerCommand.Rules, PosNumpadCommands.Rules, PosOrderReadyCommand.Rules, PosStockToolsCommand.Rules, PosGiftReceiptCommand.Rules, PosAssignStaffCommand.Rules, PosQuickMenuCommands.Rules, PosStickyVariantCommands.Rules, PosLabelPrintCommand.Rules, PosTrainingCommand.Rules, PosGiftCardLoadCommand.Rules,
        PosReturnCreditCommand.Rules, PosFreePriceCommands.Rules, PosPaymentAdjustCommands.Rules, PosPayLinkCommands.Rules, PosFiscalFirstCommands.Rules, PosFeatureCommands.Rules, PosDockCommands.Rules
    ];

    /// <summary>Every zone.</summary>
    public static IReadOnlyList<string> Zones { get; } = ["menuBar", "menuMore", "ticketBar", "ticketMore"];

    /// <summary>
    /// Flattens every group into one index by rule id, using ordinal, case-sensitive matching.
    /// ToDictionary throws on a repeated id, so two groups that share an id make the class fail to
    /// initialize, and the type then stays unusable for the rest of the process.
    /// </summary>
    static readonly IReadOnlyDictionary<string, PosCommandRule> GroupRules = Groups
        .SelectMany(g => g)
        .ToDictionary(r => r.Id, System.StringComparer.Ordinal);

    /// <summary>
    /// Lookup copy of Supported, filled in by the static constructor and used by IsSupported.
    /// </summary>
    static readonly HashSet<string> SupportedSet;

    /// <summary>
    /// Every drivable id: the built-in ids first, in their list order, then each group's rule ids
    /// in Groups order. An id in both parts appears twice here. State answers such an id from its
    /// built-in arm, so the group rule for it is never consulted.
    /// </summary>
    public static IReadOnlyList<string> Supported { get; }

    /// <summary>
    /// Runs after all the static field initializers above, so Groups and GroupRules are already
    /// populated when this body reads them.
    /// </summary>
    static PosScreenCommands()
    {
        // Built-in ids; each one has its own arm in State's switch. An id added here without an
        // arm falls through to the GroupRules lookup, where an unknown id yields null and the
        // button stays hidden.
        var ids = new List<string>
        {
            "onlineOrdersOpen", "readyQueue", "reservationsOpen", "xReport", "cashIn", "cashOut", "cashDrop", "closeCashShift", "switchCashier", "hardware", "offlineQueueStatus", "refreshPosData", "code", "newOrder", "parkTicket", "receiptsHistory", "lastReceipt", "refundQuick", "giftCardSale", "debtRepay", "giftCardRedeem", "debtTender",
            "moveLines", "repeatRound", "clearTicket", "posWriteoff", "qtyMultiplier", "discount", "precheck", "reseat", "customerLookup", "customerLast",
            "mixedTender", "openOrders", "fastCheckout", "repeat", "printReceipt", "stopList",
            "fireCourse", "splitBill", "kitchenMsg", "tipAfter", "receiptSend"
        };
        ids.AddRange(Groups.SelectMany(g => g).Select(r => r.Id));
        // The collection expression builds a new list from ids, so Supported does not share
        // storage with this local.
        Supported = [.. ids];
        // The ordinal comparer matches ids only with exact case, so a layout naming "XReport"
        // instead of "xReport" is treated as unsupported.
        SupportedSet = new HashSet<string>(Supported, System.StringComparer.Ordinal);
    }

    /// <summary>True when the id can be driven - filters a layout built for another build.</summary>
    public static bool IsSupported(string id) => SupportedSet.Contains(id);

    /// <summary>One command's computed state, or null while the button is off entirely.</summary>
    public static PosCommandState? State(string id, PosCommandContext c) => id switch
    {
        "onlineOrdersOpen" => new PosCommandState(id, true),
        "readyQueue" => new PosCommandState(id, true, c.HandoffCount),
        "reservationsOpen" => c.CanHallAdmin ? new PosCommandState(id, true) : null,
        "xReport" or "cashOut" or "cashIn" or "cashDrop" or "closeCashShift" => new PosCommandState(id, c.ShiftOpen && !c.ShiftBusy),
        "switchCashier" => new PosCommandState(id, true),
        "hardware" or "offlineQueueStatus" => new PosCommandState(id, true),
        "refreshPosData" => c.Taking ? new PosCommandState(id, c.Online) : null,
        "code" => c.Taking ? new PosCommandState(id, true) : null,
        "newOrder" => c.Taking ? new PosCommandState(id, true) : null,
        "parkTicket" => c.Taking ? new PosCommandState(id, c.CanSubmit) : null,
        "receiptsHistory" or "refundQuick" or "giftCardSale" or "debtRepay" => new PosCommandState(id, true),
        "lastReceipt" => new PosCommandState(id, true),
        "receiptSend" => new PosCommandState(id, true),
        "debtTender" or "giftCardRedeem" => c.Taking && c.Checkout ? new PosCommandState(id, c.CanSubmit && c.Online) : null,
        "moveLines" => c.Taking && c.MoveLinesOption ? new PosCommandState(id, PosBillAutoSave.Ready(c)) : null,
        "repeatRound" => c.Taking ? new PosCommandState(id, !c.TicketBusy) : null,
        "clearTicket" => c.Taking && c.DiscardOption ? new PosCommandState(id, c.HasLines) : null,
        "posWriteoff" => c.Taking ? new PosCommandState(id, c.NewTicket && c.HasLines && c.Online) : null,
        "qtyMultiplier" => c.Taking ? new PosCommandState(id, true) : null,
        "discount" => c.Taking ? new PosCommandState(id, c.CanDiscount || c.HasDiscount) : null,
        "precheck" => c.Taking && !c.Retail ? new PosCommandState(id, PosBillAutoSave.Ready(c)) : null,
        "reseat" => c.Taking && c.TableMode ? new PosCommandState(id, PosBillAutoSave.Ready(c)) : null,
        "customerLookup" or "customerLast" => c.Taking ? new PosCommandState(id, !c.TicketBusy) : null,
        "mixedTender" => c.Taking && c.Checkout ? new PosCommandState(id, c.CanSubmit && c.Online) : null,
        "openOrders" => c.Taking ? new PosCommandState(id, true, c.OpenBillsCount) : null,
        "fastCheckout" => c.Taking && c.Checkout && c.FastCheckout ? new PosCommandState(id, c.HasLines && c.CanSubmit) : null,
        "repeat" => c.Taking ? new PosCommandState(id, !c.TicketBusy) : null,
        "printReceipt" => c.Taking ? new PosCommandState(id, c.HasLines || c.HasOrderAny ? PosBillAutoSave.Ready(c) : c.HasLocation) : null,
        "stopList" => c.Taking && c.CanHallAdmin ? new PosCommandState(id, true) : null,
        "fireCourse" => c.Taking && c.TableMode ? new PosCommandState(id, !c.TicketBusy) : null,
        "splitBill" => c.Taking ? new PosCommandState(id, PosBillAutoSave.Ready(c)) : null,
        "kitchenMsg" => c.Taking ? new PosCommandState(id, c.KitchenMsg || PosBillAutoSave.CanSave(c)) : null,
        "tipAfter" => c.TipAfterOpen ? new PosCommandState(id, true) : null,
        _ => GroupRules.TryGetValue(id, out var r) ? r.State(c) : null
    };

    /// <summary>
    /// Returns a copy of c with every ticket flag recomputed from t and mode; fields not set here
    /// keep c's values. Example: an existing order (TargetOrder set, DraftMode false) that is
    /// mid-submit (Submitting true) gives LiveOrder, SavedBill, HasOrderAny and TicketBusy true,
    /// but HasOrder and NewTicket false. Retail compares the trimmed business type with "retail"
    /// ignoring case, so a missing location gives false. PayReady uses CanPay when this mode sends
    /// the ticket without paying. Otherwise it needs CanSubmit, no submit in flight and a
    /// non-delivery ticket.
    /// </summary>
    public static PosCommandContext WithTicket(PosCommandContext c, TakingUi t, PosServiceMode mode) => c with
    {
        HasLines = t.Lines.Count > 0,
        LiveOrder = t.TargetOrder != null && !t.DraftMode,
        HasOrder = t.TargetOrder != null && !t.Submitting,
        NewTicket = t.TargetOrder == null && !t.Submitting,
        CanDiscount = t.CheckDiscountBase > 0 && !t.Submitting,
        HasDiscount = t.ManualDiscount != null && !t.Submitting,
        Retail = string.Equals(t.Location?.BusinessType?.Trim(), "retail", System.StringComparison.OrdinalIgnoreCase),
        TableMode = mode == PosServiceMode.Table,
        UnsentLines = t.DraftMode && t.Lines.Count > 0,
        TicketBusy = t.Submitting,
        DeliveryTicket = t.IsDeliveryTicket,
        HasOrderAny = t.TargetOrder != null,
        HasLocation = t.Location != null,
        SavedBill = t.TargetOrder != null && !t.DraftMode,
        NextCourse = PosFireCourse.Next(PosFireCourse.OrderLines(t)),
        KitchenMsg = PosKitchenMsgs.Available(t),
        PayReady = TakingScreen.SendsWithoutPay(t, mode) ? TakingScreen.CanPay(t) : TakingScreen.CanSubmit(t) && !t.Submitting && !t.IsDeliveryTicket
    };

    /// <summary>Command states for one container in layout order; unsupported ids are skipped.</summary>
    public static IReadOnlyList<PosCommandState> Zone(PosScreenView view, string zone, PosCommandContext c) =>
        !view.HasLayout ? [] : [.. view.Order(zone).Select(id => IsSupported(id) ? State(id, c) : null).OfType<PosCommandState>()];
}
