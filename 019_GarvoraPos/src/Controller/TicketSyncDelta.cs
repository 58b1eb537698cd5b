using System.Text.Json.Nodes;

namespace Garvora.Pos.Controller;

/// <summary>
/// A ticket delta for an order at a location: its delta type and JSON
/// payload.
/// </summary>
public sealed record TicketSyncDelta(string LocationId, string OrderId, string DeltaType,
    JsonObject Payload);
