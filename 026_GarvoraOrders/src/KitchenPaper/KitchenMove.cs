using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Garvora.Orders.KitchenPaper;

/// <summary>
/// One kitchen line moved from one order to another: the origin and target line ids, quantity, name, and
/// optional category and options.
/// </summary>
public sealed record KitchenMovedLine(
    string FromLineId,
    string ToLineId,
    double Qty,
    string Name,
    string? CategoryId = null,
    IReadOnlyList<string>? Options = null);

/// <summary>One order a move touched: its id, display label, its order number, and its kitchen prints.</summary>
public sealed record KitchenMoveOrder(string OrderId, string Label, string? OrderNumber = null, JsonNode? KitchenPrints = null);

/// <summary>Localized move-ticket labels.</summary>
public sealed record KitchenMoveLabels(string Title, string From, string To, string Kitchen);
