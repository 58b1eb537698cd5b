using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Garvora.Orders.Pay;

namespace Garvora.Pos.Money;

/// <summary>
/// Input to <see cref="ReceiptService.RecordAsync"/>. Money amounts are carried together with
/// an explicit <see cref="Currency"/>.
/// </summary>
public sealed record RecordReceiptInput
{
    public required string LocationId { get; init; }

    /// <summary>Order id denormalized onto the receipt.</summary>
    public string? OrderId { get; init; }

    /// <summary>Order number denormalized onto the receipt.</summary>
    public string? OrderNumber { get; init; }
    public string? ShiftId { get; init; }
    public required IReadOnlyList<ReceiptItemInput> Items { get; init; }
    public double Subtotal { get; init; }
    public double ServiceFee { get; init; }
    public double Tip { get; init; }
    public double Total { get; init; }
    /// <summary>
    /// This member is not required and has no initializer, so it stays null when the caller leaves
    /// it out.
    /// </summary>
    public string Currency { get; init; }
    public required ReceiptPayMethod PayMethod { get; init; }
    /// <summary>
    /// Null means no received amount was given, as for a card payment.
    /// </summary>
    public double? Received { get; init; }
    public double? Change { get; init; }
    public string? TerminalTransactionId { get; init; }
    public ReceiptType Type { get; init; }
    public ReceiptAudit? Audit { get; init; }
    public ReceiptDiscount? Discount { get; init; }

    /// <summary>
    /// Mixed-payment shares. Empty for a single-method sale (PayMethod is then the only method).
    /// Non-empty for a split / tip-to-other sale.
    /// </summary>
    public IReadOnlyList<PaymentShare> Payments { get; init; } = Array.Empty<PaymentShare>();

    /// <summary>
    /// Overrides the generated op_id.
    /// Useful when the caller already generated an op_id (e.g. for an outbox entry).
    /// </summary>
    public string? ReceiptOpId { get; init; }

    /// <summary>
    /// Tax-summary shape supplied by the caller; null when none is given.
    /// </summary>
    public JsonObject? Tax { get; init; }

    /// <summary>
    /// Caller-supplied table label. Empty string / null = no label.
    /// </summary>
    public string? TableLabel { get; init; }

    /// <summary>
    /// Terminal snapshot as a JSON object.
    /// </summary>
    public JsonObject? Terminal { get; init; }

    public string? PaymentMethodSign { get; init; }

    public IReadOnlyList<string> AdvanceOffsetIds { get; init; } = Array.Empty<string>();
}
