using System.Collections.Generic;

namespace Garvora.Pos.Money.TaxFree;

/// <summary>
/// A tax-free (VAT refund) export receipt.
/// </summary>
public sealed record TaxFreeReceipt(
    string Id,
    int Number,
    string Type,
    string LocationId,
    string IssuedAt,
    string Currency,
    decimal Total,
    IReadOnlyList<TaxFreeReceiptItem> Items,
    TaxFreeReceiptTax Tax,
    string SellerName,
    string SellerTaxId,
    string SellerAddress,
    TaxFreeMark Mark,
    string OriginalReceiptId = null,
    string OriginLocationId = null,
    bool Pending = false,
    bool Voided = false);
