using System.Text.Json.Nodes;

namespace Garvora.Orders.Pay;

/// <summary>One menu line handed to <c>closeReceipt</c> for fiscalisation. <see cref="LineId"/> /
/// <see cref="VariantId"/> identify the receipt line and the chosen variant; <see cref="MinUnitPrice"/>
/// is an optional price floor.</summary>
public sealed record ReceiptItemInput(
    string ItemId, string Name, string Options, double Qty, double UnitPrice, double LineTotal,
    string? LineId = null, string? VariantId = null, double? MinUnitPrice = null)
{
    public JsonObject ToJson()
    {
        var node = new JsonObject();
        // Name is always written, even when null; ItemId and Options are dropped when null.
        if (ItemId is not null) node["itemId"]       = ItemId;
        node["name"]      = Name;
        if (Options is not null) node["options"]     = Options;
        node["qty"]       = Qty;
        node["unitPrice"] = UnitPrice;
        node["lineTotal"] = LineTotal;
        if (LineId is not null)    node["lineId"]       = LineId;
        if (VariantId is not null) node["variantId"]    = VariantId;
        // A null floor leaves the key out entirely rather than writing a JSON null.
        if (MinUnitPrice is double m) node["minUnitPrice"] = m;
        return node;
    }
}

/// <summary>One line for <c>createFiscalDocument</c>. <c>qty</c> is only written when it is not 1,
/// <c>subjectSign</c> only when set.</summary>
public sealed record FiscalItemLine(string Name, int Price, double Qty = 1.0, string? SubjectSign = null)
{
    public JsonObject ToJson()
    {
        // Price is an integer, unlike the double prices of ReceiptItemInput.
        var node = new JsonObject { ["name"] = Name, ["price"] = Price };
        // Exact comparison: 1.0 omits qty so the server takes its default, while a computed
        // 0.9999999 is still written.
        if (Qty != 1.0)        node["qty"]         = Qty;
        if (SubjectSign is not null) node["subjectSign"] = SubjectSign;
        return node;
    }
}

