using Garvora.Pos.Catalog;
using System.Collections.Immutable;
namespace Garvora.Pos.Money.Layaway;

/// <summary>The layaway command is an ordinary catalog rule.</summary>
public static class PosLayawayCommands
{
    /// <summary>
    /// The command is enabled only while the ticket is not busy.
    /// </summary>
    public static IReadOnlyList<PosCommandRule> Rules { get; } = [new(PosLayaways.CommandId,
        c => new(PosLayaways.CommandId, !c.TicketBusy, 0))];
}
