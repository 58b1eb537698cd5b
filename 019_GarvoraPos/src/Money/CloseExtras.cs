using System.Text.Json.Nodes;

namespace Garvora.Pos.Money;

/// <summary>The structured extras of a shift close: the counted drawer, the count policy and the close's op id.</summary>
public sealed record CloseExtras(CashCount? Count = null, bool CountPolicy = false, string? OpId = null)
{
    /// <summary>Writes the extras that are set into a close request body.</summary>
    public void WriteTo(JsonObject body)
    {
        if (!CashCounting.IsEmpty(Count)) body["closingCount"] = Count!.ToJson();
        if (CountPolicy) body["countPolicy"] = true;
        if (!string.IsNullOrWhiteSpace(OpId)) body["opId"] = OpId;
    }
}
