using System.Text.Json.Nodes;

namespace Garvora.Pos.Money;

/// <summary>A buyer's receipt contact: a checked e-mail or a phone in +digits form.</summary>
public sealed record ReceiptContact(ReceiptContactKind Kind, string Value);

/// <summary>What the fiscal device can do with a buyer's contact (status <c>capabilities</c>).</summary>
public sealed record ReceiptContactCaps(bool Client, bool ReceiptExtras)
{
    /// <summary>Null when the status carries no capabilities; a missing flag reads as false.</summary>
    public static ReceiptContactCaps? Of(JsonNode? status) =>
        (status as JsonObject)?["capabilities"] is JsonObject caps
            ? new(MoneyApi.Bool(caps, "client") ?? false, MoneyApi.Bool(caps, "receiptExtras") ?? false)
            : null;
}

/// <summary>A receipt copy that could not be sent, with its reason.</summary>
public sealed class ReceiptSendFailure(ReceiptSendError reason, Exception? inner)
    : Exception("receipt send failed: " + reason, inner)
{
    public ReceiptSendError Reason { get; } = reason;
}

/// <summary>Receipt defaults.</summary>
public static class ReceiptConstants
{
    public const string DefaultCurrency = "EUR";
}
