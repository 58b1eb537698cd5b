/**
 * What the bill keypad does by itself before it acts on an unsaved
 * ticket — "save before payment".
 *
 * Screen state in, decision flags out.
 */

using System;
using System.Collections.Generic;

namespace Garvora.Pos.Catalog;

/// <summary>
/// A busy ticket counts as neither saved nor savable, so Ready is false while another action runs.
/// Needs is true only for a listed command on an unsaved ticket that can save. For "kitchenMsg" the
/// ticket must also be new.
/// </summary>
public static class PosBillAutoSave
{
    /** Commands that save the ticket first when it is unsaved. */
    public static IReadOnlySet<string> Commands { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "precheck", "printReceipt", "splitBill", "equalSplit",
        "qrPay", "reseat", "merge", "moveLines", "kitchenMsg", "sendKitchen", "billQr",
        "bnplPay", "layaway", "payLinkSend",
    };

    /** Nothing to do: already saved. */
    public static bool Saved(PosCommandContext c) => c.HasOrder && !c.UnsentLines && !c.TicketBusy;

    /** The check would save this ticket before an action. */
    public static bool CanSave(PosCommandContext c)
        => c.HasLines && (c.NewTicket || c.UnsentLines) &&
            c.CanSubmit && !c.TicketBusy && c.Online && !c.DeliveryTicket;

    /** The action is good to go right now (saved already, or can save). */
    public static bool Ready(PosCommandContext c) => Saved(c) || CanSave(c);

    /** One command's auto-save decision. */
    public static bool Needs(string id, PosCommandContext c)
        => Commands.Contains(id) && !Saved(c) && CanSave(c)
            // A kitchen message saves only a new ticket.
            && (id != "kitchenMsg" || c.NewTicket);
}
