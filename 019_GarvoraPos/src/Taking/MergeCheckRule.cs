/*
 * Turns a merge-check rule into a JSON object holding its type and its value as formatted by
 * MergeMoney.Num.
 */
using System.Text.Json.Nodes;

namespace Garvora.Pos.Taking;

/// <summary>A failed merge-check rule with optional Reason / ReasonCode strings.</summary>
public sealed record MergeCheckRule(string Type, double Value, string? Reason = null,
                                    string? ReasonCode = null)
{
    public JsonObject ToJson()
    {
        JsonObject Json = new()
        {
            ["type"] = Type,
            ["value"] = MergeMoney.Num(Value)
        };

        // Null reason fields are left out as keys rather than written as JSON null.
        if (Reason != null)
            Json["reason"] = Reason;
        if (ReasonCode != null)
            Json["reasonCode"] = ReasonCode;

        return Json;
    }
}
