namespace Garvora.Pos.Money.Layaway;

/// <summary>The layaway surface's strings.</summary>
public sealed partial record PosLayawayTexts
{
   /// <summary>The command title.</summary>
   public string Command { get; init; } = "Layaway";
   /// <summary>The tooltip of the new-layaway surface.</summary>
   public string HintNew { get; init; } = "Put this ticket on layaway: the customer pays a deposit now and the rest later.";
   /// <summary>The tooltip of the manage surface.</summary>
   public string HintManage { get; init; } = "Layaway of this ticket: add a payment, change the date, pay off or cancel.";
   /// <summary>The tooltip of the list surface.</summary>
   public string HintList { get; init; } = "Layaways of the location.";
   /// <summary>«The ticket already has split payments — it cannot be put on layaway.»</summary>
   public string HintPartials { get; init; } = "The ticket already has split payments — it cannot be put on layaway.";
   /// <summary>Shown when the cash register cannot print a prepayment receipt.</summary>
   public string HintRuNoPrepay { get; init; } = "This cash register cannot print a prepayment receipt (54-FZ, tag 1214) — layaway is not available.";
   /// <summary>The title of the new mode.</summary>
   public string TitleNew { get; init; } = "Put on layaway";
   /// <summary>The title of the manage mode.</summary>
   public string TitleManage { get; init; } = "Layaway";
   /// <summary>The title of the list mode.</summary>
   public string TitleList { get; init; } = "Layaways";
   /// <summary>The explanation line.</summary>
   public string Intro { get; init; } = "The goods stay at the shop until paid in full: a deposit now, the rest by the date. Meanwhile they are not sold online. Paying off is the usual payment of the ticket.";
   /// <summary>The tab of the current ticket.</summary>
   public string TabTicket { get; init; } = "This ticket";
   /// <summary>The tab of the location’s layaways.</summary>
   public string TabList { get; init; } = "All layaways";
   /// <summary>The customer name field.</summary>
   public string CustomerName { get; init; } = "Customer";
   /// <summary>The customer phone field.</summary>
   public string CustomerPhone { get; init; } = "Phone";
   /// <summary>The pickup date field.</summary>
   public string Until { get; init; } = "Pick up by";
   /// <summary>The hint of the pickup date field.</summary>
   public string UntilHint { get; init; } = "After this date the layaway shows as overdue.";
   /// <summary>The deposit field.</summary>
   public string Deposit { get; init; } = "Deposit now";
   /// <summary>The hint of the deposit field.</summary>
   public string DepositHint { get; init; } = "Part of the total; the rest is paid when the goods are picked up.";
   /// <summary>The payment method label.</summary>
   public string Method { get; init; } = "Payment";
   /// <summary>The cash method.</summary>
   public string Cash { get; init; } = "Cash";
   /// <summary>The card method.</summary>
   public string Card { get; init; } = "Card";
   /// <summary>The note field.</summary>
   public string Note { get; init; } = "Note";
   /// <summary>The ticket total.</summary>
   public string Total { get; init; } = "Total";
   /// <summary>The money already received.</summary>
   public string Paid { get; init; } = "Paid";
   /// <summary>The amount left to pay.</summary>
   public string Remaining { get; init; } = "Left to pay";
   /// <summary>The primary action of the new mode.</summary>
   public string Create { get; init; } = "Put on layaway";
   /// <summary>The section title in the manage mode.</summary>
   public string PayMore { get; init; } = "Add payment";
   /// <summary>«The last payment is the pay-off: "Pay off and hand over".»</summary>
   public string PayMoreHint { get; init; } = "The last payment is the pay-off: “Pay off and hand over”.";
   /// <summary>The payment amount field.</summary>
   public string PayAmount { get; init; } = "Amount";
   /// <summary>The button that accepts a payment.</summary>
   public string PayConfirm { get; init; } = "Accept payment";
   /// <summary>The section title in the manage mode.</summary>
   public string ChangeUntil { get; init; } = "Change the date";
   /// <summary>The button that saves the date.</summary>
   public string SaveUntil { get; init; } = "Save date";
   /// <summary>The pay-off action.</summary>
   public string Checkout { get; init; } = "Pay off and hand over";
   /// <summary>The hint of the pay-off action.</summary>
   public string CheckoutHint { get; init; } = "Opens the usual payment of the ticket for the rest; deposits are deducted.";
   /// <summary>The cancel action.</summary>
   public string Cancel { get; init; } = "Cancel and refund";
   /// <summary>The reason field.</summary>
   public string CancelReason { get; init; } = "Reason";
   /// <summary>The cancel confirmation; ’{amount}’ is replaced with a sum.</summary>
   public string CancelConfirm { get; init; } = "Refund {amount} to the customer and put the goods back on sale?";
   /// <summary>The button that confirms the cancel.</summary>
   public string CancelOk { get; init; } = "Cancel layaway";
   /// <summary>Closes the surface.</summary>
   public string Close { get; init; } = "Close";
   /// <summary>The header of the list of the ticket's payments.</summary>
   public string Payments { get; init; } = "Payments";
   /// <summary>Marks a payment that was returned.</summary>
   public string RefundedMark { get; init; } = "refunded";
   /// <summary>Shown when the shop has no open layaways.</summary>
   public string ListEmpty { get; init; } = "No layaways at this location.";
   /// <summary>The button that opens a listed layaway.</summary>
   public string ListOpen { get; init; } = "Open";
   /// <summary>The button that opens this layaway.</summary>
   public string OpenAnother { get; init; } = "Open this layaway";
   /// <summary>Shown when another ticket is open.</summary>
   public string NotCurrent { get; init; } = "Another ticket is open. Open the layaway from the list.";
   /// <summary>’{n}’ is replaced with a count.</summary>
   public string DaysLeft { get; init; } = "{n} d left";
   /// <summary>Shown for a layaway due today.</summary>
   public string DueToday { get; init; } = "due today";
   /// <summary>’{n}’ is replaced with a count.</summary>
   public string Overdue { get; init; } = "{n} d overdue";
   /// <summary>’{date}’ is replaced with a date.</summary>
   public string Badge { get; init; } = "by {date}";
   /// <summary>The message when the stock is held.</summary>
   public string HoldHeld { get; init; } = "Stock is held — not sold online.";
   /// <summary>The message when the stock was held only in part.</summary>
   public string HoldShort { get; init; } = "Not enough stock to hold online — check the shelf.";
   /// <summary>The message when the stock is not tracked.</summary>
   public string HoldUntracked { get; init; } = "Stock is not tracked for these items — nothing to hold online.";
   /// <summary>The message when the stock could not be held.</summary>
   public string HoldFailed { get; init; } = "Could not hold stock online (no connection) — will retry on the next change.";
   /// <summary>The validation text of the customer field.</summary>
   public string ErrName { get; init; } = "Enter the customer’s name.";
   /// <summary>The validation text of the date field.</summary>
   public string ErrUntil { get; init; } = "Enter the date.";
   /// <summary>The validation text of the past date.</summary>
   public string ErrUntilPast { get; init; } = "The date must be after today.";
   /// <summary>The validation text of a far date.</summary>
   public string ErrUntilFar { get; init; } = "No more than a year ahead.";
   /// <summary>The validation text of the deposit field.</summary>
   public string ErrDeposit { get; init; } = "Enter the deposit.";
   /// <summary>The validation text of a deposit of the whole total.</summary>
   public string ErrDepositTooMuch { get; init; } = "The deposit must be less than the total — a full payment is a usual sale.";
   /// <summary>The validation text of an empty cart.</summary>
   public string ErrEmpty { get; init; } = "Add items to the ticket first.";
   /// <summary>The validation text of the payment field.</summary>
   public string ErrAmount { get; init; } = "Enter the amount.";
   /// <summary>The validation text of paying more than the remainder.</summary>
   public string ErrAmountTooMuch { get; init; } = "The rest is paid with “Pay off and hand over”.";
   /// <summary>«Open a cash shift first.»</summary>
   public string ErrShift { get; init; } = "Open a cash shift first.";
   /// <summary>Shown when the save failed.</summary>
   public string ErrSave { get; init; } = "Could not save the layaway. Try again.";
   /// <summary>The message of the training-mode refusal.</summary>
   public string ErrTraining { get; init; } = "Not available in training mode.";
   /// <summary>’{name}’ and ’{date}’ are replaced with the customer and the date.</summary>
   public string CreatedToast { get; init; } = "Put on layaway for {name} until {date}";
   /// <summary>’{amount}’ is replaced with a sum.</summary>
   public string PaidToast { get; init; } = "Payment {amount} accepted";
   /// <summary>’{date}’ is replaced with a date.</summary>
   public string UntilToast { get; init; } = "New date: {date}";
   /// <summary>’{amount}’ is replaced with a sum.</summary>
   public string CancelledToast { get; init; } = "Layaway cancelled, refunded {amount}";
   /// <summary>«Return {amount} to the card on the terminal.»</summary>
   public string CardRefundHint { get; init; } = "Return {amount} to the card on the terminal.";
   /// <summary>«The cash movement was not recorded — the drawer total may differ.»</summary>
   public string MovementFailed { get; init; } = "The cash movement was not recorded — the drawer total may differ.";
   /// <summary>«The register cannot print a refund receipt — issue it on the register manually.»</summary>
   public string FiscalUnsupported { get; init; } = "The register cannot print a refund receipt — issue it on the register manually.";
   /// <summary>«Some fiscal receipts were not printed — check the register.»</summary>
   public string FiscalFailed { get; init; } = "Some fiscal receipts were not printed — check the register.";
   /// <summary>«Some payments had no receipt in the registry — the refund is recorded without a receipt.»</summary>
   public string RegistryMissing { get; init; } = "Some payments had no receipt in the registry — the refund is recorded without a receipt.";
   /// <summary>Shown when a ticket on layaway with paid deposits is cancelled outside the layaway surface.</summary>
   public string CancelGuard { get; init; } = "This ticket is on layaway with paid deposits. Cancel it in “Layaway” — the deposit is refunded there.";
   /// <summary>Written on a deposit's cash movement.</summary>
   public string MovementLabel { get; init; } = "Layaway deposit";
   /// <summary>
   /// The reason text of a refund. It holds no placeholder, so unlike CancelConfirm and
   /// CancelledToast nothing is substituted into it. As an init-only member of a record, a
   /// translation can replace it with a "with" expression and leave the other defaults as they are.
   /// </summary>
   public string RefundReason { get; init; } = "Layaway cancelled";
}
