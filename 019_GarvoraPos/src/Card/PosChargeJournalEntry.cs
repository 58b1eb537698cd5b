using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Garvora.Pos.Card;

/// <summary>
/// A persisted record of a terminal charge that went out, kept per location so that a restart can still reconcile it
/// (void it, or recover its `transactionId`) until it is cleared.
/// </summary>
public sealed record PosChargeJournalEntry(
    string OpId,
    long AmountMinor,
    string Currency,
    string Stage,
    string DeviceId = "",
    string DeviceName = "",
    string Vendor = "",
    string? OrderId = null,
    string? OrderNumber = null,
    int Attempt = 1,
    string StartedAt = "",
    string? TransactionId = null,
    long TipMinor = 0,
    bool TipUnknown = false)
{
    public const string StageSent = "sent";
    public const string StageApproved = "approved";

    /// <summary>The total actually posted at the terminal — amount plus the tip the cardholder added (if any).</summary>
    public long ChargedMinor => AmountMinor + Math.Max(0, TipMinor);

    /// <summary>
    /// Null OrderId, OrderNumber and TransactionId are written as JSON nulls, and FromJson reads
    /// them back as null.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["opId"] = OpId, ["deviceId"] = DeviceId, ["deviceName"] = DeviceName, ["vendor"] = Vendor,
        ["amountMinor"] = AmountMinor, ["currency"] = Currency, ["orderId"] = OrderId, ["orderNumber"] = OrderNumber,
        ["attempt"] = Attempt, ["startedAt"] = StartedAt, ["stage"] = Stage, ["transactionId"] = TransactionId,
        ["tipMinor"] = TipMinor, ["tipUnknown"] = TipUnknown,
    };

    public static PosChargeJournalEntry? FromJson(JsonNode? node)
    {
        if (node is not JsonObject o) return null;
        string? opId = CardJson.Str(o, "opId"), currency = CardJson.Str(o, "currency"), stage = CardJson.Str(o, "stage");
        // OpId, currency, stage and a numeric amountMinor are required. Without any of them the
        // whole entry reads as absent rather than partly filled.
        if (opId is null || currency is null || stage is null || !CardJson.TryLong(o, "amountMinor", out long amountMinor)) return null;
        return new PosChargeJournalEntry(
            opId, amountMinor, currency, stage,
            CardJson.Str(o, "deviceId") ?? "", CardJson.Str(o, "deviceName") ?? "", CardJson.Str(o, "vendor") ?? "",
            CardJson.Str(o, "orderId"), CardJson.Str(o, "orderNumber"),
            CardJson.TryLong(o, "attempt", out long attempt) ? (int)attempt : 1,
            CardJson.Str(o, "startedAt") ?? "", CardJson.Str(o, "transactionId"),
            CardJson.Long(o, "tipMinor"), CardJson.Bool(o, "tipUnknown"));
    }
}

/// <summary>Risk-log fields for one card charge. <paramref name="Detail"/> is the failure reason plus the opId correlation token.</summary>
public sealed record PosChargeRiskFields(double Amount, double TipAmount, string Detail);
