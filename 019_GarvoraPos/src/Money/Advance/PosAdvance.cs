namespace Garvora.Pos.Money.Advance;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Json;
using Garvora.Core.Models;
using Garvora.Orders.Bill;

/// <summary>one advance line; camelCase wire</summary>
public sealed record PosAdvanceEntry(
    string ReceiptId,
    double Amount,
    string Method,
    string PaidAt,
    string Sign,
    string OpId,
    string ShiftId,
    bool? Fiscalized,
    string? RefundedBy = null)
{
    public bool Active =>
        string.IsNullOrWhiteSpace(RefundedBy) && Amount > 0 && double.IsFinite(Amount);
}

/// <summary>advance (prepayment) money on the POS side only — wire, validation,
/// signal, method resolution. No receipt printing, no shift rows, no tax split;
/// reuses the BillMoney arithmetic</summary>
public static class PosAdvances
{
    public const string FullPrepayment = "full_prepayment";
    public const string PartialPrepayment = "partial_prepayment";
    /// <summary>
    /// Half a minor unit at two decimals. With remaining 100.00, an amount of 100.004 still passes
    /// Check, but 100.01 is TooMuch.
    /// </summary>
    public const double Eps = 0.005;

    /// <summary>"adv_{orderId}_{draftKey}"</summary>
    public static string OpId(string orderId, string draftKey) =>
        $"adv_{orderId}_{draftKey}";

    /// <summary>draft key = the time when the advance draft opened</summary>
    public static string NewDraftKey(TimeProvider time) =>
        time.GetUtcNow().ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);

    /// <summary>Russian fiscal profile accepts prepayments → advances may exist;
    /// abroad the action simply does not exist. A null/blank country hides it</summary>
    public static bool Visible(string? country) =>
        string.Equals(country?.Trim(), "RU",
                      StringComparison.OrdinalIgnoreCase);

    /// <summary>the pre-amount checks, in order: no lines and not saved →
    /// not saved → offline → no shift</summary>
    public static AdvanceBlock PreBlock(bool hasLines, bool saved, bool online,
                                        bool shiftOpen)
    {
        // NoLines only wins while unsaved. A saved order with no lines passes this check.
        if (!hasLines && !saved)
            return AdvanceBlock.NoLines;
        if (!saved)
            return AdvanceBlock.NotSaved;
        if (!online)
            return AdvanceBlock.Offline;
        return shiftOpen ? AdvanceBlock.None : AdvanceBlock.NoShift;
    }

    /// <summary>fiscal caps gate; null = the caps are unknown. A device without
    /// the payment method sign cannot fiscalize the prepayment line</summary>
    public static AdvanceBlock CapsBlock(FiscalPayCaps? caps)
    {
        if (caps is null)
            return AdvanceBlock.FiscalUnknown;
        return caps.PaymentMethodSign ? AdvanceBlock.None : AdvanceBlock.NoPrepaymentSign;
    }

    /// <summary>remaining = max(0, Round2(Due))</summary>
    public static double Remaining(PayQuote q) =>
        Math.Max(0d, BillMoney.Round2(q.Due));

    public static AdvanceAmountCheck Check(double amount, double remaining)
    {
        // NaN, infinity, zero and negatives all count as Empty.
        if (!double.IsFinite(amount) || amount <= 0)
            return AdvanceAmountCheck.Empty;
        return amount - remaining > Eps
            ? AdvanceAmountCheck.TooMuch
            : AdvanceAmountCheck.Ok;
    }

    /// <summary>accepts ',' as the decimal separator and strips spaces;
    /// 0 = not a usable amount</summary>
    public static double ParseAmount(string? text)
    {
        // Spaces are removed before the comma swap, so "1 234,50" parses as 1234.50. A string with
        // both separators, such as "1,234.50", becomes "1.234.50" and returns 0.
        var raw = (text ?? "").Replace(" ", "").Replace(" ", "")
            .Replace(',', '.').Trim();
        if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture,
                             out var v) || !double.IsFinite(v) || v <= 0)
            return 0;
        return BillMoney.Round2(v);
    }

    /// <summary>the prepayment line's fiscal sign: a full prepayment (amount
    /// covers the whole remainder) vs a partial one. A small tolerance lets a
    /// prefilled full remainder with floating-point jitter still classify as full</summary>
    public static string Sign(double billTotal, double remaining, double amount) =>
        billTotal > 0 && amount + 1e-09 >= remaining
            ? FullPrepayment
            : PartialPrepayment;

    /// <summary>typed read: non-objects and entries without a numeric amount are
    /// skipped, the method defaults to cash</summary>
    public static IReadOnlyList<PosAdvanceEntry> Of(OrderPosPayment posPayment)
    {
        var list = new List<PosAdvanceEntry>();
        // EntryOf returns null for unusable objects, and OfType drops those nulls.
        list.AddRange(RawOf(posPayment).OfType<JsonObject>()
                          .Select(EntryOf).OfType<PosAdvanceEntry>());
        return list.AsReadOnly();
    }

    /// <summary>active advance sum (minor units) projected to a display decimal</summary>
    public static double Total(OrderPosPayment posPayment, string? currency) =>
        BillMoney.FromMinor(OrderAdvances.ActiveMinor(posPayment, currency), currency);

    /// <summary>the raw advances array — null/non-object/non-array all ⇒ empty</summary>
    public static JsonArray RawOf(OrderPosPayment posPayment)
    {
        var uf = ((WireModel)posPayment)?.UnknownFields;
        // Parsing the raw text gives a detached mutable tree. Edits to the returned array never
        // reach UnknownFields.
        if (uf is not null && uf.TryGetValue("advances", out var el) &&
            el.ValueKind == JsonValueKind.Array &&
            JsonNode.Parse(el.GetRawText()) is JsonArray arr)
            return arr;
        return new JsonArray();
    }

    /// <summary>amount must be a number; typed getters throw on a wrong
    /// scalar kind, so every JsonValue read goes through TryGetValue</summary>
    private static PosAdvanceEntry? EntryOf(JsonObject o)
    {
        // A quoted amount such as "100" is not a double value, so the entry is skipped rather than
        // coerced.
        if (o["amount"] is not JsonValue av || !av.TryGetValue<double>(out var amount))
            return null;
        return new PosAdvanceEntry(
            ReceiptId: Str(o, "receiptId"),
            Amount: amount,
            Method: Str(o, "method") ?? "cash",
            PaidAt: Str(o, "paidAt") ?? "",
            Sign: Str(o, "sign"),
            OpId: Str(o, "opId"),
            ShiftId: Str(o, "shiftId"),
            Fiscalized: o["fiscalized"] is JsonValue fv &&
                        fv.TryGetValue<bool>(out var f) ? f : null,
            RefundedBy: Str(o, "refundedBy"));
    }

    /// <summary>camelCase: receiptId,amount,method,paidAt,sign,
    /// opId,shiftId + nullable fiscalized; null/empty optional fields are omitted</summary>
    public static JsonObject EntryJson(PosAdvanceEntry e)
    {
        var o = new JsonObject();
        if (!string.IsNullOrWhiteSpace(e.ReceiptId))
            o["receiptId"] = e.ReceiptId;
        // The amount is rounded on write only. Reads keep whatever precision the wire holds.
        o["amount"] = BillMoney.Round2(e.Amount);
        // Only the exact, case-sensitive "card" survives. Any other method, including "Card", is
        // written as cash.
        o["method"] = e.Method == "card" ? "card" : "cash";
        // paidAt is always written, even when empty, unlike the other optional fields.
        o["paidAt"] = e.PaidAt;
        if (!string.IsNullOrWhiteSpace(e.Sign))
            o["sign"] = e.Sign;
        if (!string.IsNullOrWhiteSpace(e.OpId))
            o["opId"] = e.OpId;
        if (!string.IsNullOrWhiteSpace(e.ShiftId))
            o["shiftId"] = e.ShiftId;
        if (e.Fiscalized is { } f)
            o["fiscalized"] = f;
        return o;
    }

    /// <summary>prior advances + one entry; an entry whose opId is already present
    /// is a no-op clone (double-submit rule)</summary>
    public static JsonArray Next(JsonArray prior, PosAdvanceEntry entry)
    {
        // Always work on a deep copy, even for a duplicate, so the prior array is never mutated
        // and the caller always gets an array with no parent.
        var arr = (JsonArray)prior.DeepClone();
        // A blank opId skips the duplicate check, so such an entry is always appended.
        if (!string.IsNullOrWhiteSpace(entry.OpId) && Contains(prior, entry.OpId))
            return arr;
        arr.Add(EntryJson(entry));
        return arr;
    }

    public static bool Contains(JsonArray arr, string opId) =>
        arr.OfType<JsonObject>().Any(o =>
            o["opId"] is JsonValue v && v.TryGetValue<string>(out var id) &&
            id == opId);

    /// <summary>the advance process signal: posPayment = { advances: prev + one }</summary>
    public static JsonObject Signal(JsonArray advances) =>
        new() { ["posPayment"] = new JsonObject { ["advances"] = advances.DeepClone() } };

    /// <summary>
    /// Blank strings read as null, so whitespace-only fields are dropped on the next write.
    /// </summary>
    private static string? Str(JsonObject o, string k) =>
        o[k] is JsonValue v && v.TryGetValue<string>(out var s) &&
        !string.IsNullOrWhiteSpace(s)
            ? s
            : null;
}
