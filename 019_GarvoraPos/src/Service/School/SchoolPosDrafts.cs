namespace Garvora.Pos.Service.School;

/// <summary>
/// POS-side draft contracts — no UI. A host builds a draft, passes it to
/// <see cref="SchoolPosService.IssuePaymentAsync"/>, and gets back the created payment / refund rows.
/// </summary>
/// <param name="Id"><see cref="School.SchoolInvoice.Id"/>.</param>
/// <param name="Number"><see cref="School.SchoolInvoice.Number"/>.</param>
/// <param name="Kind">'academic' or 'school_transport'.</param>
/// <param name="TotalMinor"><see cref="School.SchoolInvoice.TotalMinor"/>.</param>
/// <param name="PaidMinor"><see cref="School.SchoolInvoice.PaidMinor"/>.</param>
/// <param name="RemainingMinor"><see cref="School.SchoolInvoice.RemainingMinor"/>.</param>
public sealed record SchoolPosInvoiceRef(string Id, string Number, string Kind, long TotalMinor, long PaidMinor, long RemainingMinor);

/// <summary>
/// Tender picked on the cashier surface. For a single cash / card payment use
/// <see cref="Cash"/> / <see cref="Card"/>; for a combined cash + card split see
/// <see cref="SchoolPosService.IssueSplitPaymentAsync"/>.
/// </summary>
/// <param name="Kind">'cash' or 'card'.</param>
/// <param name="CashMinor">For Kind='cash' only — cash tendered. 0 = exact (cash change = 0).</param>
public sealed record SchoolPosTender(string Kind, long CashMinor = 0)
{
    /// <summary>A cash tender with CashMinor = 0 (exact, no change).</summary>
    public static SchoolPosTender Cash { get; } = new("cash");

    /// <summary>A plain card (POS) tender.</summary>
    public static SchoolPosTender Card { get; } = new("card");
}

/// <summary>
/// A cash + POS combined split. Use <see cref="SchoolPosService.IssueSplitPaymentAsync"/> for the cashier flow.
/// </summary>
/// <param name="CashMinor">Cash collected at the counter.</param>
/// <param name="CardMinor">POS / card amount.</param>
public sealed record SchoolPosSplit(long CashMinor, long CardMinor);

/// <summary>A single payment to issue in POS — mirror of a cashier's receipt entry.</summary>
/// <param name="AccountId">Account id of the logged-in cashier.</param>
/// <param name="AccountLabel">A display label the host stamps on the receipt (e.g. the logged-in user's name). Optional.</param>
/// <param name="Invoice">The invoice being paid.</param>
/// <param name="AmountMinor">Amount collected, in minor units.</param>
/// <param name="Tender">Cash / card (and cash tendered for cash).</param>
public sealed record SchoolPosDraft(string AccountId, string? AccountLabel, SchoolPosInvoiceRef Invoice, long AmountMinor, SchoolPosTender Tender);

/// <summary>The payment being refunded (read off an existing <c>school_invoice_payment</c> row).</summary>
/// <param name="EntryId">The previously issued <c>school_invoice_payment.id</c>.</param>
/// <param name="OrderId"><c>school_invoice_payment.order_id</c>.</param>
/// <param name="InvoiceId"><c>school_invoice_payment.invoice_id</c>.</param>
/// <param name="AmountMinor">The original payment amount.</param>
/// <param name="RefundableMinor">AmountMinor ‑ prior refunds.</param>
public sealed record SchoolPosRefundTarget(string EntryId, string OrderId, string InvoiceId, long AmountMinor, long RefundableMinor);

/// <summary>A refund, same shape as a payment plus the target being reversed.</summary>
/// <param name="AccountId">The logged-in cashier's account.</param>
/// <param name="AccountLabel">Display label for the refund receipt. Optional.</param>
/// <param name="Payment">The previously issued payment being refunded (carries order_id + invoice_id + amounts).</param>
/// <param name="AmountMinor">Refund amount.</param>
/// <param name="Method">'cash' or 'card'.</param>
public sealed record SchoolPosRefundDraft(string AccountId, string? AccountLabel, SchoolPosRefundTarget Payment, long AmountMinor, string Method);
