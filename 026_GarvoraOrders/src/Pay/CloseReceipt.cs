using System.Text.Json.Nodes;

namespace Garvora.Orders.Pay;

/// <summary>What the fiscal attempt produced, with the fiscal receipt number lifted off
/// <see cref="Result"/> for convenience.</summary>
public sealed record FiscalOutcome(
    bool Ok, bool Skipped = false, string? Error = null, JsonNode? Result = null, string? Via = null)
{
    /// <summary>
    /// Yields null when Result is not a JSON object, when fiscalReceiptNo is absent, or when it
    /// holds an object or array; a string or number value comes back as its text.
    /// </summary>
    public string? ReceiptNo => (Result as JsonObject)?["fiscalReceiptNo"] is JsonValue v ? v.ToString() : null;
}

/// <summary>One cash/card share of a close (<c>addPaymentToDocument</c>), with an optional tip
/// and shift.</summary>
public sealed record PaymentShare(string Mode, double Amount, double? Tip = null, string? ShiftId = null);
