using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Orders.Data;
using Garvora.Orders.Pay;

namespace Garvora.Pos.Money;

/// <summary>
/// The POS-side receipt / refund client. A thin wrapper over <see cref="MoneyPost"/>: every body
/// it builds is posted to the <c>/receipts</c> path.
///
/// <para><b>Record + local cache.</b> It records a sealed receipt and can also <b>read</b> the
/// per-location mirror of receipts. The mirror backs the history screen; it is a cache, never the
/// authoritative record.</para>
/// </summary>
public sealed class ReceiptsClient
{
    /// <summary>The path every receipt body is posted to.</summary>
    public const string Path = "/receipts";

    private static readonly string[] TerminalKeys =
    {
        "deviceId", "vendor", "acquirer", "transactionId", "rrn", "authCode", "cardBrand", "last4", "entryMode",
    };

    private readonly MoneyPost _post;
    private readonly Func<string, CancellationToken, Task<IReceiptsDb?>>? _dbOpener;
    private readonly Func<string> _newId;

    /// <param name="post">Posts a body and returns the response object. It <b>throws</b> when the
    /// hub does not accept the request.</param>
    /// <param name="dbOpener">Opens the per-location mirror, or yields <c>null</c> when it is not
    /// available.</param>
    /// <param name="newId">Operation-id source; injectable for tests.</param>
    public ReceiptsClient(MoneyPost post, Func<string, CancellationToken, Task<IReceiptsDb?>>? dbOpener = null, Func<string>? newId = null)
    {
        _post = post;
        _dbOpener = dbOpener;
        // Default op ids are random GUID strings.
        _newId = newId ?? (() => Guid.NewGuid().ToString());
    }

    /// <summary>Seal a receipt. Throws when the hub does not record it — the caller keeps the
    /// receipt queued.</summary>
    public Task<Receipt> RecordReceiptAsync(RecordReceiptInput input, CancellationToken ct = default)
        => PostForReceipt(RecordBody(input), ct);

    /// <summary>Seal a receipt from an already-built body. Same <c>{ receipt }</c> contract as
    /// <see cref="RecordReceiptAsync"/>.</summary>
    public Task<Receipt> RecordReceiptBodyAsync(JsonObject body, CancellationToken ct = default)
        => PostForReceipt(body, ct);

    /// <summary>Build the exact <c>/receipts</c> <c>record</c> body.</summary>
    public JsonObject RecordBody(RecordReceiptInput input)
    {
        // An explicit op id wins. Otherwise the id comes from the order id, so resending the same
        // order always yields the same opId. A random id is used only when neither is given.
        var opId = !string.IsNullOrWhiteSpace(input.ReceiptOpId) ? input.ReceiptOpId!
            : !string.IsNullOrWhiteSpace(input.OrderId) ? $"rcp_{input.OrderId}"
            : $"rcp_{_newId()}";

        var b = new JsonObject
        {
            ["action"] = "record",
            ["opId"] = opId,
            ["type"] = ReceiptWire.Wire(input.Type),
            ["locationId"] = input.LocationId,
        };
        if (!string.IsNullOrWhiteSpace(input.OrderId)) b["orderId"] = input.OrderId!;
        if (!string.IsNullOrWhiteSpace(input.OrderNumber)) b["orderNumber"] = input.OrderNumber!;
        if (!string.IsNullOrWhiteSpace(input.ShiftId)) b["shiftId"] = input.ShiftId!;
        b["items"] = new JsonArray([.. input.Items.Select(i => i.ToJson())]);
        // Every money amount is passed through Round2 before it is written.
        b["subtotal"] = CashShiftMath.Round2(input.Subtotal);
        b["serviceFee"] = CashShiftMath.Round2(input.ServiceFee);
        b["tip"] = CashShiftMath.Round2(input.Tip);
        b["total"] = CashShiftMath.Round2(input.Total);
        if (!string.IsNullOrWhiteSpace(input.Currency)) b["currency"] = input.Currency!;
        b["payMethod"] = ReceiptWire.Wire(input.PayMethod);
        // Received and change are written only for cash. A missing value is sent as 0.
        if (input.PayMethod == ReceiptPayMethod.Cash)
        {
            b["received"] = CashShiftMath.Round2(input.Received ?? 0);
            b["change"] = CashShiftMath.Round2(input.Change ?? 0);
        }
        if (!string.IsNullOrWhiteSpace(input.TerminalTransactionId))
            b["terminalTransactionId"] = input.TerminalTransactionId!;
        if (TerminalBlockOf(input.Terminal) is { } term) b["terminal"] = term;

        // All optional, written only when present.
        if (input.Audit is { } audit) b["audit"] = MoneyApi.Encode(audit);
        // A zero or negative discount amount is left out of the body altogether.
        if (input.Discount is { Amount: > 0 } disc) b["discount"] = MoneyApi.Encode(disc);

        // The computed tax object, copied as-is.
        if (input.Tax is { } tax) b["tax"] = tax.DeepClone();

        // Split payments: written ONLY for a real split (2+); a single payment already rides in
        // `payMethod`.
        if (input.Payments.Count > 1)
            b["payments"] = new JsonArray([.. input.Payments.Select(p => (JsonNode?)new JsonObject
            {
                ["mode"] = p.Mode,
                ["amount"] = CashShiftMath.Round2(p.Amount),
            })]);

        // The label is trimmed, and a whitespace-only label is omitted.
        var tableLabel = input.TableLabel?.Trim();
        if (tableLabel is { Length: > 0 }) b["tableLabel"] = tableLabel;

        // The payment button's own label.
        if (!string.IsNullOrWhiteSpace(input.PaymentMethodSign))
            b["paymentMethodSign"] = input.PaymentMethodSign!;

        // The customer advances this order drew down — ids only, omitted unless non-empty.
        if (input.AdvanceOffsetIds.Count > 0)
            b["advanceOffsetIds"] = new JsonArray([.. input.AdvanceOffsetIds.Select(id => (JsonNode?)id)]);

        return b;
    }

    /// <summary>The normalized terminal reconciliation block. Only the documented string fields, and
    /// only when <b>some</b> are present — an all-empty block is omitted so a cash receipt never
    /// carries a terminal stamp.</summary>
    internal static JsonObject? TerminalBlockOf(JsonObject? t)
    {
        if (t is null) return null;
        var block = new JsonObject();
        // Only non-blank string values are copied. Numbers, objects and whitespace-only strings
        // are dropped.
        foreach (var k in TerminalKeys)
            if (t[k] is JsonValue v && v.TryGetValue(out string? s) && !string.IsNullOrWhiteSpace(s))
                block[k] = s;
        // An empty block returns null, so the caller omits the terminal key entirely.
        return block.Count == 0 ? null : block;
    }

    /// <summary>Refund against a recorded receipt; <c>shiftId</c> is optional here. Throws when
    /// nothing was recorded, and throws <see cref="RefundExceedsException"/> when the hub answers
    /// 409.</summary>
    public async Task<Receipt> RefundReceiptAsync(RefundReceiptInput input, CancellationToken ct = default, string? opId = null)
    {
        try
        {
            return await PostForReceipt(RefundBody(input, opId), ct).ConfigureAwait(false);
        }
        catch (Garvora.Orders.Data.StaffApiException ex) when (ex.Status == 409)
        {
            // Only a 409 becomes RefundExceedsException, carrying the hub's error code or, failing
            // that, its message. Every other status propagates unchanged.
            throw new RefundExceedsException(ex.ErrorCode ?? ex.Message);
        }
    }

    /// <summary>Build the exact <c>/receipts</c> <c>refund</c> body. The origin fields
    /// (<c>originLocationId</c>, <c>currency</c>, <c>seller</c>) are written only when an
    /// <c>OriginLocationId</c> is given.</summary>
    public JsonObject RefundBody(RefundReceiptInput input, string? opId = null)
    {
        var b = new JsonObject
        {
            ["action"] = "refund",
            ["opId"] = !string.IsNullOrWhiteSpace(opId) ? opId! : $"rfn_{_newId()}",
            ["locationId"] = input.LocationId,
            ["originalReceiptId"] = input.OriginalReceiptId,
        };
        // A full refund sends full=true and no items. A partial refund always sends an items
        // array, which is empty when no lines are given.
        if (input.Full) b["full"] = true;
        else b["items"] = new JsonArray([.. input.Items.Select(l => (JsonNode?)new JsonObject { ["idx"] = l.Idx, ["qty"] = l.Qty })]);

        // The reason is trimmed, and a blank reason is omitted.
        var reason = input.Reason?.Trim();
        if (reason is { Length: > 0 }) b["reason"] = reason;
        b["refundMethod"] = ReceiptWire.Wire(input.RefundMethod);
        if (!string.IsNullOrWhiteSpace(input.ShiftId)) b["shiftId"] = input.ShiftId!;   // optional for a refund
        if (input.Restock is { } restock) b["restock"] = restock;
        if (input.Audit is { } audit) b["audit"] = MoneyApi.Encode(audit);

        // Original-location fields, omitted when absent.
        if (!string.IsNullOrWhiteSpace(input.OriginLocationId))
        {
            // Currency and seller are only sent alongside an origin location. Without one they are
            // dropped even when set.
            b["originLocationId"] = input.OriginLocationId!;
            if (!string.IsNullOrWhiteSpace(input.Currency)) b["currency"] = input.Currency!;
            if (input.Seller is { } seller) b["seller"] = seller.DeepClone();
        }
        return b;
    }

    /// <summary>
    /// Posts the given body as-is to <see cref="Path"/> via <see cref="MoneyPost"/> and returns the
    /// raw response object.
    /// </summary>
    public Task<JsonObject> NetworkLookupAsync(JsonObject body, CancellationToken ct = default)
    {
        // No receipt is extracted here; callers read the response object themselves.
        return _post(Path, body, ct);
    }

    private async Task<Receipt> PostForReceipt(JsonObject body, CancellationToken ct)
    {
        var env = await _post(Path, body, ct).ConfigureAwait(false);
        // A response accepted by the hub but lacking a decodable receipt still throws, so the
        // caller treats it like a failed post.
        return MoneyApi.Decode<Receipt>(env["receipt"]) ?? throw new InvalidOperationException("no receipt in /receipts response");
    }

    // ---------------------------------------------------------------- the local cache read

    /// <summary>Open the per-location history and load every receipt. Empty when there is no
    /// mirror, so the screen renders empty rather than pretending.</summary>
    public async Task<IReadOnlyList<Receipt>> LoadReceiptsAsync(string locationId, CancellationToken ct = default)
    {
        // A blank location or a missing opener returns an empty list without opening anything.
        if (string.IsNullOrWhiteSpace(locationId) || _dbOpener is null) return Array.Empty<Receipt>();
        // The handle is disposed once parsing finishes. This differs from OpenHistoryAsync, which
        // hands the handle on.
        using var db = await _dbOpener(locationId, ct).ConfigureAwait(false);
        return db is null ? Array.Empty<Receipt>() : ParseReceipts(db, locationId);
    }

    /// <summary>
    /// Open the history HOLDING the handle; the returned <see cref="ReceiptsHistory"/> owns it.
    /// Null when there is no mirror.
    /// </summary>
    public async Task<ReceiptsHistory?> OpenHistoryAsync(string locationId, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(locationId) || _dbOpener is null) return null;
        // Not disposed here, because ownership passes to the returned ReceiptsHistory. When the
        // opener yields null there is nothing to release.
        var db = await _dbOpener(locationId, ct).ConfigureAwait(false);
        return db is null ? null : new ReceiptsHistory(db, locationId);
    }

    /// <summary>
    /// Every receipt once, newest number first. The schema is probed first, and all items are read
    /// in one pass so the history screen costs no query per receipt.
    /// </summary>
    public static IReadOnlyList<Receipt> ParseReceipts(IReceiptsDb db, string locationId)
    {
        var schema = ReceiptSchema.Probe(db);
        // The null filter loads every item in one read, grouped per receipt, and Map then looks
        // items up from that.
        var itemsByReceipt = schema.ReadItems(db, null);
        // Receipts sharing a number are ordered by id descending, so the list order is repeatable.
        return db.Rows(schema.ReceiptsSql(null, "number DESC, id DESC", null))
            .Select(r => schema.Map(r, locationId, itemsByReceipt))
            .ToList();
    }
}
