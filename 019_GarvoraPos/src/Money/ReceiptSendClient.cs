using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Orders.Data;

namespace Garvora.Pos.Money;

/// <summary>Отправка копии чека: POST /receipts с `action=send`. Транспорт — <see cref="MoneyPost"/>.
/// Никакого локального состояния: успех = ответ транспорта без исключения.</summary>
public sealed class ReceiptSendClient(MoneyPost post)
{
    /// <summary><paramref name="to"/>, <paramref name="lang"/>, <paramref name="opId"/> — пустые не передаются.
    /// Тело без `ok` считаем успехом, `channel` — фактический (иначе запрошенный).
    /// При `smsAvailable=false` SMS не запрашивается: сразу <see cref="ReceiptSendFailure"/> с `SmsUnavailable`.
    /// Ошибка транспорта → <see cref="ReceiptSendFailure"/> с причиной <see cref="ReceiptSendRules.ErrorOf"/>.</summary>
    public async Task<ReceiptSendResult> SendAsync(string locationId, string receiptId, ReceiptSendChannel channel,
        string? to = null, string? lang = null, string? opId = null, bool smsAvailable = true,
        CancellationToken ct = default)
    {
        if (channel == ReceiptSendChannel.Sms && !smsAvailable) throw new ReceiptSendFailure(ReceiptSendError.SmsUnavailable, null);
        var body = Body(locationId, receiptId, channel, to, lang, opId);
        JsonObject d;
        // Only cancellation requested through ct propagates unchanged. Any other exception,
        // including a cancellation from the transport's own timeout, becomes a ReceiptSendFailure
        // with a mapped reason.
        try { d = await post("/receipts", body, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception e) { throw new ReceiptSendFailure(ReceiptSendRules.ErrorOf(e), e); }
        return Parse(d, channel);
    }

    public static JsonObject Body(string locationId, string receiptId, ReceiptSendChannel channel, string? to, string? lang, string? opId)
    {
        var o = new JsonObject { ["action"] = "send", ["locationId"] = locationId, ["receiptId"] = receiptId, ["channel"] = ReceiptSendRules.Wire(channel) };
        if (!string.IsNullOrEmpty(to)) o["to"] = to;
        if (!string.IsNullOrEmpty(lang)) o["lang"] = lang;
        if (!string.IsNullOrEmpty(opId)) o["opId"] = opId;
        return o;
    }

    public static ReceiptSendResult Parse(JsonObject data, ReceiptSendChannel channel)
    {
        // Only a JSON number is counted, and anything else or a non-finite value gives 0.
        // Fractions are truncated, so 2.9 gives 2.
        int sent = data["sent"] is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.Number
                   && double.TryParse(v.ToJsonString(), System.Globalization.NumberStyles.Float,
                          System.Globalization.CultureInfo.InvariantCulture, out var d) && double.IsFinite(d) ? (int)d : 0;
        // Ok is false only for an explicit false, while Replay is true only for an explicit true.
        // Missing or non-bool values give the opposite default for each.
        return new ReceiptSendResult(
            data["ok"] is not JsonValue b || !b.TryGetValue<bool>(out var ok) || ok,
            Str(data["channel"]) ?? ReceiptSendRules.Wire(channel),
            Str(data["link"]), Str(data["toMasked"]), sent,
            data["replay"] is JsonValue rb && rb.TryGetValue<bool>(out var rp) && rp);
    }

    /// <summary>
    /// An empty string counts as an absent field, so an empty channel falls back to the requested
    /// one.
    /// </summary>
    internal static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) && s.Length > 0 ? s : null;
}
