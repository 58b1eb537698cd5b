/*
 * Builds the JSON body for the capture step and reads the bridge's reply back into a result
 * record. ToJson always sends confirm:true and leaves out deviceId when it is blank. FromJson
 * returns null unless the reply is a JSON object.
 */
using System.Text.Json.Nodes;

namespace Garvora.Pos.Card;

/// <summary>
/// 請款請求（二段式）：必須 `confirm:true` 才收錢。`opId` 不可與同訂單另一次 capture 相同（ER — replay protection）；
/// 「已請過又重送」由歸約端的 `AlreadyCaptured` 擋掉。
/// </summary>
public sealed record TerminalCaptureRequest(
    string OpId,
    string TransactionId,
    long AmountMinor,
    string? DeviceId = null)
{
    public JsonObject ToJson()
    {
        var o = new JsonObject();
        if (!string.IsNullOrWhiteSpace(DeviceId)) o["deviceId"] = DeviceId;
        o["opId"] = OpId;
        o["transactionId"] = TransactionId;
        o["amountMinor"] = AmountMinor;
        // This is set on every request, because the summary says money is collected only when
        // confirm is true.
        o["confirm"] = true;
        return o;
    }
}

/// <summary>請款端點的歸約結果。</summary>
/// <param name="Captured">對 gateway 真的完成了請款（含「replay — 早就請好了」，兩者皆代表這 <c>opId</c> 已收錢）。</param>
/// <param name="Unknown">`outcome_unknown` — 請款可能發生，呼叫端**不可重送**（重送會拒絕；標記後續）。</param>
/// <param name="AmountMinor">本次請款金額（整最小單位）— 防禦式：呼叫端拿來比對結帳金額，不一致就撤銷付款。</param>
public sealed record TerminalCaptureResult(bool Captured, bool Unknown = false, long AmountMinor = 0, string? TransactionId = null, string? Error = null)
{
    public static TerminalCaptureResult? FromJson(JsonNode? node)
    {
        // An array, a scalar or a null reply gives null rather than a result, so callers can tell
        // a malformed reply apart from a failed capture.
        if (node is not JsonObject o)
        {
            return null;
        }
        return new TerminalCaptureResult(
            CardJson.Bool(o, "captured"),
            CardJson.Bool(o, "unknown"),
            CardJson.Long(o, "amountMinor"),
            CardJson.Str(o, "transactionId"),
            CardJson.Str(o, "error"));
    }
}
