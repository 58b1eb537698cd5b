using System.Text.Json;
using Garvora.Core.Models;
using Garvora.Pos.Catalog;
namespace Garvora.Pos.Hotel;

/// <summary>Charging the ticket to a guest's room account: the command rule and the order's folio link.</summary>
public static class RoomCharge
{
    /// <summary>A command type id.</summary>
    public const string CommandId = "roomCharge";

    /// <summary>Route to <c>roomCharge</c> on an install that carries folios while a ticket with lines is taken.</summary>
    public static IReadOnlyList<PosCommandRule> Rules { get; } = [
        new PosCommandRule(CommandId, c =>
            !c.Taking || !c.Has(Facts.Folios) ? null : new PosCommandState(CommandId, c.HasLines && !c.TicketBusy, 0)),
    ];

    /// <summary>The facts this command routes on.</summary>
    public static class Facts
    {
        /// <summary>This install carries folios.</summary>
        public const string Folios = "roomCharge.folios";
    }

    /// <summary>The folio an order was charged to (its <c>folioId</c>, kept in the unknown-fields bucket); null when none.</summary>
    public static string? FolioIdOf(OrderFile? order) =>
        order?.UnknownFields is { } u && u.TryGetValue("folioId", out var e) && e.ValueKind == JsonValueKind.String
            && e.GetString() is { Length: > 0 } id ? id : null;
}
