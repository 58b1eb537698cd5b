namespace Garvora.Orders.Pay;

/// <summary>
/// A restaurant sale's fiscal content stored with it so a later EOD can report + 2KOM sales that
/// exactly as first fiscalised (composition locked at creation). <see cref="Items"/> — the 2KOM-ready <c>sale</c>
/// items (<see cref="FiscalItemLine"/>): name/price/qty, service fee as its own line, any label in the product
/// name. <see cref="OpId"/> — the <c>resource.receipt.sale.issue</c> idempotency key (never resent). Issued AFTER
/// payment, while the terminal is still alive. <see cref="ReceiptOpId"/> — recorded-receipt
/// <c>resource.receipt.record</c> key (same pipeline).
/// </summary>
public sealed record RestSaleFiscal(IReadOnlyList<FiscalItemLine> Items, string OpId, string ReceiptOpId);
