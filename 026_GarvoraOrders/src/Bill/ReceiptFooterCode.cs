namespace Garvora.Orders.Bill;

/// <summary>One ReceiptFooterCode row — the pure model. Behind the posSettings
/// per-terminal toggle. Mirror: src/order/receiptFooterCode.ts</summary>
public sealed record ReceiptFooterCode(string Kind, string Template, string? Caption = null, string Docs = "both");

/// <summary>A verified bill line under the code.</summary>
public sealed record ReceiptFooterCodeLine(string Kind, string Data, string? Caption = null);
