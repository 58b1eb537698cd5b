/*
 * Holds the default English prompts for the school tuition payment and refund screens as init-only
 * properties, one per message. An object initializer or a `with` expression can replace any subset
 * of them, and every property left unset keeps its default shown here. Some texts carry brace
 * tokens such as {amount}, {number}, {count}, {shown}, {label} and {code}. This record leaves
 * those tokens as literal text, so they must be substituted before display. Record equality covers
 * these values, so two packs with the same texts compare equal.
 */
namespace Garvora.Pos.Service.School;

/// School tuition payment text pack — short screen-specific prompts.
public sealed partial record PosSchoolPayTexts
{
    public string NumberLabel { get; init; } = "Invoice number";
    public string Search { get; init; } = "Find";
    public string SearchPlaceholder { get; init; } = "Surname, phone or invoice number";
    /// <summary>
    /// The wording says surname and phone must both match exactly, so editing this text should keep
    /// it in line with how searches really match.
    /// </summary>
    public string NoResults { get; init; } = "Nothing found. Surname and phone must match exactly — or enter the invoice number.";
    public string FamilyNeedsSync { get; init; } = "Search by surname and phone needs access to school accounts — enter the invoice number.";
    public string PickFamily { get; init; } = "Choose the family";
    /// <summary>
    /// Takes two tokens: {count} is the number of families found and {shown} is how many are
    /// listed, for example "Found 40 families, showing 20".
    /// </summary>
    public string TooMany { get; init; } = "Found {count} families, showing {shown}. Narrow down by phone or invoice number.";
    public string Another { get; init; } = "Another family";
    public string UnknownNumber { get; init; } = "No invoice with this number.";
    public string LoadError { get; init; } = "Could not load the family. Check the connection and try again.";
    public string Disabled { get; init; } = "The school section is turned off for this location.";
    /// <summary>
    /// {label} is placed after the word "Family", so it should be a short identifier rather than a
    /// sentence.
    /// </summary>
    public string FamilyLabel { get; init; } = "Family {label}";
    /// <summary>
    /// Balance and Debt both use {amount} and describe the two signs of the family account, so each
    /// takes an amount without its sign.
    /// </summary>
    public string Balance { get; init; } = "Advance on account: {amount}";
    public string Debt { get; init; } = "Debt: {amount}";
    public string PayHeading { get; init; } = "Payment";
    public string RefundHeading { get; init; } = "Refund";
    public string Pick { get; init; } = "What is being paid";
    /// <summary>
    /// Has the same default text as ReceiptLine. They are separate properties so the screen and the
    /// receipt can be reworded independently.
    /// </summary>
    public string InvoiceTemplate { get; init; } = "Invoice No. {number}";
    public string DueToday { get; init; } = "Due {amount}";
    public string Overdue { get; init; } = "overdue";
    public string Prepay { get; init; } = "Advance without an invoice";
    public string PrepayHint { get; init; } = "The money goes to the family account and pays the next invoices.";
    public string InvoicePaid { get; init; } = "Invoice No. {number} is already paid.";
    public string InvoiceVoided { get; init; } = "Invoice No. {number} has been cancelled.";
    public string Amount { get; init; } = "Amount";
    public string AmountRequired { get; init; } = "Enter an amount greater than zero.";
    /// <summary>
    /// {amount} is the part above the invoice, for example a payment of 120 against an invoice of
    /// 100 gives 20.
    /// </summary>
    public string Overpay { get; init; } = "{amount} above the invoice will stay on the family account as an advance.";
    public string Methods { get; init; } = "Payment method";
    public string Cash { get; init; } = "Cash";
    public string Card { get; init; } = "Card";
    public string Both { get; init; } = "Cash + card";
    public string CashPart { get; init; } = "Cash part";
    /// <summary>
    /// {amount} is the total minus the cash part, for example 100 with 30 in cash gives 70.
    /// </summary>
    public string CardPart { get; init; } = "The rest by card: {amount}";
    /// <summary>
    /// States the split rule as 0 &lt; cash part &lt; amount, so for an amount of 100 both 0 and
    /// 100 fall outside it.
    /// </summary>
    public string SplitInvalid { get; init; } = "The cash part must be greater than zero and less than the amount.";
    public string PrepayNote { get; init; } = "This is an advance for future lessons: it becomes revenue only when the lessons take place.";
    public string Accept { get; init; } = "Accept {amount}";
    public string Processing { get; init; } = "Processing…";
    public string Abort { get; init; } = "Cancel";
    public string NoPayments { get; init; } = "There are no till payments to refund. Online payments are refunded from the family card.";
    public string RefundPick { get; init; } = "Payment to refund";
    public string RefundableIn { get; init; } = "refundable: {amount}";
    /// <summary>
    /// {amount} is the most that can still be refunded, matching the {amount} in RefundableIn.
    /// </summary>
    public string RefundTooMuch { get; init; } = "No more than {amount} can be refunded.";
    public string Method { get; init; } = "Refund method";
    public string RefundCash { get; init; } = "Cash from the drawer";
    public string RefundCard { get; init; } = "To the card";
    public string RefundCardHint { get; init; } = "Return the money to the card on the bank terminal — the till records the refund in the shift.";
    public string Reason { get; init; } = "Reason (optional)";
    public string Refund { get; init; } = "Refund {amount}";
    public string DoneTitle { get; init; } = "Payment accepted";
    public string RefundDone { get; init; } = "Refund completed";
    public string ReceiptLine { get; init; } = "Invoice No. {number}";
    public string AdvanceLine { get; init; } = "Advance to the family account";
    public string SyncHint { get; init; } = "The family account will update within a minute.";
    /// <summary>
    /// PrintError, CashMissing, RefundNoReceipt and RefundNoDriver each tell the cashier which step
    /// needs manual follow-up.
    /// </summary>
    public string PrintError { get; init; } = "The fiscal receipt was not printed — check the fiscal register.";
    public string CashMissing { get; init; } = "The cash was not written to the shift — record the cash movement manually.";
    public string RefundNoReceipt { get; init; } = "The receipt of the original payment was not found — the refund is recorded on the family account only.";
    public string RefundNoDriver { get; init; } = "This fiscal register cannot print refund receipts — issue the refund receipt manually.";
    /// <summary>
    /// Unlike ReceiptLine, this wording includes the word "Tuition", which suits a line describing
    /// the fiscal receipt item.
    /// </summary>
    public string ReceiptDescription { get; init; } = "Tuition, invoice No. {number}";
    public string AdvanceDescription { get; init; } = "Tuition advance";
    public string ErrorInvoice { get; init; } = "The invoice was not found or has been cancelled.";
    public string ErrorFamily { get; init; } = "The family was not found.";
    public string ErrorPermission { get; init; } = "Not enough rights: refunds require access to finances.";
    public string ErrorRefund { get; init; } = "This payment can no longer be refunded.";
    /// <summary>
    /// {code} puts an error identifier inside parentheses. The text promises the cashier that
    /// retrying will not count the payment twice.
    /// </summary>
    public string ErrorGeneric { get; init; } = "Something went wrong ({code}). Try again — the payment will not be counted twice.";
    public string Stuck { get; init; } = "Card charged, payment not recorded";
    public string StuckHint { get; init; } = "The card has been charged, but the school has not recorded the payment. Retry — the same operation will not be counted twice.";
    /// <summary>
    /// Names screen sections literally inside «» quotes, so renaming those sections means editing
    /// this text too.
    /// </summary>
    public string RefundHint { get; init; } = "Tuition payments are refunded in «Tuition payment» → «Refund» — that also corrects the family account.";
}
