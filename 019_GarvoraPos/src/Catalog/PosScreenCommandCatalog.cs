/*
 * Decides which point-of-sale screen commands appear in a zone and whether each one is enabled. A
 * caller fills a PosCommandContext snapshot of the screen's flags. Zone takes the view's id order
 * for that zone and drops ids outside the Supported list. It then asks State about each remaining
 * id and keeps only the non-null results, so hidden commands disappear while the view's order is
 * kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvora.Pos.Catalog;

public sealed record PosCommandContext
{
    public bool Taking { get; init; }
    public bool Checkout { get; init; }
    public bool ShiftOpen { get; init; }
    public bool ShiftBusy { get; init; }
    public bool CanHallAdmin { get; init; }
    public bool Online { get; init; }
    public bool CanSubmit { get; init; }
    public bool HasLines { get; init; }
    public bool MoveLinesOption { get; init; }
    public bool LiveOrder { get; init; }
    public bool HasOrder { get; init; }
    public bool NewTicket { get; init; }
    public bool DiscardOption { get; init; }
    public int HandoffCount { get; init; }
}

public sealed record PosCommandState(string Id, bool Enabled, int Badge = 0);

public static class PosScreenCommands
{
    public static IReadOnlyList<string> Zones { get; } = ["menuBar", "menuMore", "ticketBar", "ticketMore"];

    public static IReadOnlyList<string> Supported { get; } =
    [
        "onlineOrdersOpen", "readyQueue", "reservationsOpen",
        "xReport", "cashIn", "cashOut", "cashDrop", "closeCashShift",
        "switchCashier", "hardware", "offlineQueueStatus", "refreshPosData",
        "code", "newOrder", "parkTicket",
        "receiptsHistory", "lastReceipt", "refundQuick", "giftCardSale", "debtRepay", "giftCardRedeem", "debtTender", "moveLines", "repeatRound", "clearTicket", "posWriteoff",
    ];

    /// <summary>
    /// Ordinal comparison makes lookups case-sensitive, so an id that differs only in letter case
    /// counts as unsupported.
    /// </summary>
    private static readonly HashSet<string> SupportedSet = new(Supported, StringComparer.Ordinal);

    public static bool IsSupported(string id) => SupportedSet.Contains(id);

    /// <summary>
    /// A null result hides the command, and a non-null result with Enabled false shows it disabled.
    /// For example, debtTender with Taking and Checkout true but Online false is shown disabled,
    /// and with Checkout false it is hidden.
    /// </summary>
    public static PosCommandState? State(string id, PosCommandContext c) => id switch
    {
        "onlineOrdersOpen" => new PosCommandState(id, Enabled: true),
        "readyQueue" => new PosCommandState(id, Enabled: true, Badge: c.HandoffCount),
        "reservationsOpen" => c.CanHallAdmin ? new PosCommandState(id, Enabled: true) : null,
        "xReport" or "cashOut" or "cashIn" or "cashDrop" or "closeCashShift" => new PosCommandState(id, Enabled: c.ShiftOpen && !c.ShiftBusy),
        "switchCashier" => new PosCommandState(id, Enabled: true),
        "hardware" or "offlineQueueStatus" => new PosCommandState(id, Enabled: true),
        "refreshPosData" => c.Taking ? new PosCommandState(id, Enabled: c.Online) : null,
        "code" => c.Taking ? new PosCommandState(id, Enabled: true) : null,
        "newOrder" => c.Taking ? new PosCommandState(id, Enabled: true) : null,
        "parkTicket" => c.Taking ? new PosCommandState(id, Enabled: c.CanSubmit) : null,
        "receiptsHistory" or "refundQuick" or "giftCardSale" or "debtRepay" => new PosCommandState(id, Enabled: true),
        "lastReceipt" => new PosCommandState(id, Enabled: true),
        "debtTender" or "giftCardRedeem" => c.Taking && c.Checkout ? new PosCommandState(id, Enabled: c.CanSubmit && c.Online) : null,
        "moveLines" => c.Taking && c.MoveLinesOption ? new PosCommandState(id, Enabled: c.LiveOrder) : null,
        "repeatRound" => c.Taking ? new PosCommandState(id, Enabled: c.HasOrder) : null,
        "clearTicket" => c.Taking && c.DiscardOption ? new PosCommandState(id, Enabled: c.HasLines) : null,
        "posWriteoff" => c.Taking ? new PosCommandState(id, Enabled: c.NewTicket && c.HasLines && c.Online) : null,
        _ => null,
    };

    public static IReadOnlyList<PosCommandState> Zone(PosScreenView view, string zone, PosCommandContext c)
    {
        // Without a layout the result is empty, whatever the context holds.
        if (!view.HasLayout) return [];
        // OfType drops the nulls that come from both unsupported ids and hidden commands.
        return view.Order(zone).Select(id => IsSupported(id) ? State(id, c) : null).OfType<PosCommandState>().ToList();
    }
}
