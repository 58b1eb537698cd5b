/*
 * Builds the JSON body for a preauthorization. opId, amountMinor and currency are always sent,
 * while referenceId and deviceId are added only when they are non-blank, so whitespace-only values
 * never reach the bridge.
 */
using System.Text.Json.Nodes;

namespace Garvora.Pos.Card;

/// <summary>
/// 預授權請求：刷卡只是往外部依賴付款，**不記任何帳**。`opId` 是冪等鍵（重送同 `opId` 不會產生第二筆預授權）；
/// `referenceId` = 訂單號。模擬器會忽略它（HTTP 仍需係統付款回應），但程式不能無視它：下游真正支付 adapter 要靠它追蹤。
/// </summary>
public sealed record TerminalPreauthRequest(
    string OpId,
    long AmountMinor,
    string Currency,
    string? ReferenceId = null,
    string? DeviceId = null)
{
    public JsonObject ToJson()
    {
        var o = new JsonObject
        {
            ["opId"] = OpId,
            ["amountMinor"] = AmountMinor,
            ["currency"] = Currency,
        };
        if (!string.IsNullOrWhiteSpace(ReferenceId)) o["referenceId"] = ReferenceId;
        if (!string.IsNullOrWhiteSpace(DeviceId)) o["deviceId"] = DeviceId;
        return o;
    }
}
