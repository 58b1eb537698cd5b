/*
 * Converts one JSON object into an order line item, keeping the two identifiers and the numeric
 * totals non-null by substituting defaults while leaving the descriptive fields nullable.
 */
using System.Text.Json.Nodes;

namespace Garvora.Courier.Core;

/// <summary>A line item of the order.</summary>
public sealed record OrderItem
{
    public string LineId { get; init; } = "";
    public string ItemId { get; init; } = "";
    public string? ItemName { get; init; }
    /// <summary>
    /// Parse also falls back to 1, so an absent quantity means one unit.
    /// </summary>
    public double Quantity { get; init; } = 1;
    public bool? SoldByWeight { get; init; }
    public double TotalPrice { get; init; }
    public string? WorkflowStatus { get; init; }

    public static OrderItem? Parse(JsonNode? n)
    {
        if (n is not JsonObject o) return null;
        // Missing or unreadable ids become empty strings, so LineId and ItemId are never null.
        var lineId = Lenient.Str(o["lineId"]) ?? "";
        var itemId = Lenient.Str(o["itemId"]) ?? "";
        return new OrderItem
        {
            LineId = lineId,
            ItemId = itemId,
            ItemName = Lenient.Str(o["itemName"]),
            Quantity = Lenient.Num(o["quantity"]) ?? 1,
            SoldByWeight = Lenient.Bool(o["soldByWeight"]),
            TotalPrice = Lenient.Num(o["totalPrice"]) ?? 0,
            WorkflowStatus = Lenient.Str(o["workflowStatus"]),
        };
    }
}
