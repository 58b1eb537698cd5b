namespace Garvora.Orders.Bill;

/// <summary>One ReceiptFooterCode row (49T, 17/40) — the pure model. Behind the posSettings
/// per-terminal toggle. Mirror: src/order/receiptFooterCode.ts</summary>
public sealed record ReceiptFooterCode(string Kind, string Template, string? Caption = null, string Docs = "both");

/// <summary>A verified bill line under the code — the §51.4 contract.</summary>
public sealed record ReceiptFooterCodeLine(string Kind, string Data, string? Caption = null);
