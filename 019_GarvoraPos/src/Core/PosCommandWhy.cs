/**
 * Why a keypad key is unavailable — the one short reason a key
 * carries, so the cashier is never left to guess.
 *
 * Kept as data; the POS turns a kind into the visible text.
 */

using System;
using System.Collections.Generic;
using Garvora.Pos.Catalog;

namespace Garvora.Pos.Core;

public enum PosCommandWhyKind
{
    /// <summary>
    /// This is the first member, so default(PosCommandWhyKind) reads as no reason. Of returns it
    /// for enabled and unknown commands.
    /// </summary>
    None,

    /** The bill is empty. */
    NoLines,

    /** The bill is a delivery ticket. */
    Delivery,

    /** Another sheet or action is running. */
    Busy,

    /** Needs the network behind this terminal. */
    Offline,

    /** The command acts on a new ticket, not on a saved one. */
    SavedOrder,

    /** Nothing saved to act on — no tab open. */
    NoOrder,

    /** No tab waiting for its bill right now. */
    NoTabs,

    /** Nothing left on the bill to close it with. */
    NothingDue,

    /** A shift-money command needs an open shift. */
    ShiftClosed,

    /** No QR payment is set up for this account. */
    NoProviders,

    /** The camera is still starting up. */
    CameraStarting,

    /** No matching thing on file (reprint target, coupon). */
    NotFound,

    /** Signing in the cashier first. */
    Signing,
}

public static class PosCommandWhy
{
    /** Shift-money commands: they need an open shift. */
    static readonly HashSet<string> ShiftMoney = new(StringComparer.Ordinal)
    {
        "xReport", "cashIn", "cashOut", "cashDrop", "closeCashShift",
    };

    static readonly HashSet<string> NeedLines = new(StringComparer.Ordinal)
    {
        "parkTicket", "clearTicket", "discount", "fastCheckout",
        "giftCardRedeem", "debtTender", "mixedTender", "corporateTender", "advance",
    };

    /** Commands that need the network. */
    static readonly HashSet<string> NeedNet = new(StringComparer.Ordinal)
    {
        "giftCardRedeem", "debtTender", "mixedTender", "corporateTender", "refreshPosData",
    };

    /** The one short reason for a disabled command, or None if
     *  the command is enabled (or unknown). */
    public static PosCommandWhyKind Of(string id, PosCommandContext c)
    {
        var state = PosScreenCommands.State(id, c);
        // A null state means the command is unknown. An enabled command needs no reason.
        if (state is null || state.Enabled) return PosCommandWhyKind.None;

        // For shift-money commands the shift is the only reason given. If the shift is open, None
        // comes back even though the key is disabled.
        if (ShiftMoney.Contains(id))
            return c.ShiftOpen ? PosCommandWhyKind.None : PosCommandWhyKind.ShiftClosed;

        // This check runs before the Busy check, so a missing QR setup shows even while the ticket
        // is busy.
        if (id == "qrPay" && !c.Has("qr.providers")) return PosCommandWhyKind.NoProviders;

        // Busy is the more immediate reason, so it reads first.
        if (c.TicketBusy) return PosCommandWhyKind.Busy;

        // Sending to the kitchen needs lines that are new or unsent.
        if (id == "sendKitchen")
            return c.DeliveryTicket ? PosCommandWhyKind.Delivery
                 : c.HasLines && (c.NewTicket || c.UnsentLines)
                    ? (c.Online ? PosCommandWhyKind.None : PosCommandWhyKind.Offline)
                 : PosCommandWhyKind.NoLines;

        // Cash and card accept either lines on the bill or any saved order. Delivery tickets fall
        // through to the next line.
        if ((id is "payCash" or "payCard") && !c.DeliveryTicket)
            return c.HasLines || c.HasOrderAny ? PosCommandWhyKind.None : PosCommandWhyKind.NoLines;
        if (id is "payCash" or "payCard")
            return PosCommandWhyKind.Delivery;

        // A write-off works on a new ticket only.
        if (id == "posWriteoff")
            return c.NewTicket
                ? (c.HasLines ? (c.Online ? PosCommandWhyKind.None : PosCommandWhyKind.Offline)
                              : PosCommandWhyKind.NoLines)
                : PosCommandWhyKind.SavedOrder;

        // "Save before payment": a bill with lines waits on the keypad
        // while it saves instead of refusing — unless saving cannot happen.
        if (PosBillAutoSave.Commands.Contains(id))
        {
            // Order matters here. Delivery is checked first, then an empty bill, then the network
            // for qrPay and bnplPay, then nothing due.
            if (c.DeliveryTicket) return PosCommandWhyKind.Delivery;
            if (!c.HasLines && !c.HasOrderAny) return PosCommandWhyKind.NoLines;
            // The pattern binds first, so this reads as (id is "qrPay" or "bnplPay") && !c.Online.
            if (id is "qrPay" or "bnplPay" && !c.Online) return PosCommandWhyKind.Offline;
            // A saved tab with nothing unsent leaves nothing to pay or divide.
            if (id is "qrPay" or "bnplPay" or "equalSplit" && PosBillAutoSave.Saved(c))
                return PosCommandWhyKind.NothingDue;
            // Being offline blocks only when there are lines to save. A saved order with no lines
            // gets None while offline.
            return !c.Online && c.HasLines ? PosCommandWhyKind.Offline : PosCommandWhyKind.None;
        }

        // Discount and advance also work on a saved order with no lines. Commands listed in both
        // NeedLines and NeedNet report NoLines before Offline.
        if (NeedLines.Contains(id) && !c.HasLines
            && !((id == "discount" || id == "advance") && c.HasOrderAny)) return PosCommandWhyKind.NoLines;
        if (NeedNet.Contains(id) && !c.Online) return PosCommandWhyKind.Offline;

        // Any other disabled command carries no reason.
        return PosCommandWhyKind.None;
    }
}
