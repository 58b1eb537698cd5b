/*
 * Registers a single catalog rule for the membership sale command, enabled only while the ticket
 * is not busy, with 0 as third value.
 */
using Garvora.Pos.Catalog;

namespace Garvora.Pos.Money.Membership;

/// <summary>Pravilo komande prodaje članarina u katalogu.</summary>
public static class PosMembershipSaleCommands
{
    public static IReadOnlyList<PosCommandRule> Rules { get; } =
    [
        new(PosMembershipSale.CommandId, c =>
            new PosCommandState(PosMembershipSale.CommandId, !c.TicketBusy, 0)),
    ];
}
