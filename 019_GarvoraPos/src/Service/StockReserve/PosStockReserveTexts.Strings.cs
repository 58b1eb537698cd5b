using Garvora.Core;

namespace Garvora.Pos.Service.StockReserve
{
  /// <summary>
  /// Localized strings of the stock/reservation dialog — the same instance is handed to
  /// the UI and to <see cref="SaleviewStockReserveBuilder"/> (the guard of the hold), so the
  /// labels and the error texts never drift apart.
  /// </summary>
  public sealed partial record PosStockReserveTexts
  {
    /// <summary>
    /// Same default wording as TitleStock, but a separate property, so the command and the view
    /// title can be reworded independently.
    /// </summary>
    public string CmdNetwork { get; init; } = "Network stock";

    public string CmdReserve { get; init; } = "Reserve";

    public string HintNetwork { get; init; } =
      "Stock of the selected item here and at the other shops: on hand, reserved, can be sold.";

    /// <summary>
    /// The commands work on the item of the selected ticket line, so without one they have nothing
    /// to show or hold.
    /// </summary>
    public string HintNoLine { get; init; } = "Select a ticket line first.";

    public string HintReserve { get; init; } =
      "Hold the selected item for a customer — here or at another shop, with a transfer here.";

    public string HintList { get; init; } =
      "Reservations of this location: hand over, cancel, mark a transfer as sent.";

    // ----- Stav -----
    /// <summary>The title of the shown view — the segment title.</summary>
    public string TitleStock { get; init; } = "Network stock";
    /// <summary>The title of the hold view.</summary>
    public string TitleReserve { get; init; } = "Reserve for a customer";
    /// <summary>The title of the managing view.</summary>
    public string TitleList { get; init; } = "Reservations";

    /// <summary>The "Stock" segment of the view toggle.</summary>
    public string TabStock { get; init; } = "Stock";
    /// <summary>The "Reserve" segment — the hold flow itself.</summary>
    public string TabReserve { get; init; } = "Reserve";
    /// <summary>The "Reservations" segment — managing the holds of this location.</summary>
    public string TabList { get; init; } = "Reservations";

    public string Close { get; init; } = "Close";

    public string Refresh { get; init; } = "Refresh";

    public string Loading { get; init; } = "Loading stock…";

    /// <summary>
    /// Shown with Retry after a failed load. It differs from Unavailable, which is the notice that
    /// the feature is missing rather than that a load failed.
    /// </summary>
    public string LoadError { get; init; } = "Could not load the stock.";

    public string Retry { get; init; } = "Retry";

    /// <summary>Shown as the notice of a gap instead of the grid — never a blank.</summary>
    public string Unavailable { get; init; } =
      "Reservations are not available yet in this cloud — try later.";

    /// <summary>Shown as the notice of an item without a tracked stock — the reserve has nothing to count.</summary>
    public string Untracked { get; init; } =
      "Stock of this item is not tracked — there is nothing to reserve.";

    // ----- Matice skladu -----
    public string Here { get; init; } = "Here";

    public string ColPlace { get; init; } = "Shop";

    public string ColStock { get; init; } = "On hand";

    public string ColReserved { get; init; } = "Reserved";

    public string ColAvailable { get; init; } = "Can sell";

    /// <summary>
    /// Shares "Reserve" with CmdReserve and Submit by default. Each stays its own property so one
    /// place can be reworded without the others.
    /// </summary>
    public string ReserveAt { get; init; } = "Reserve";

    public string Nowhere { get; init; } = "Out of stock everywhere.";

    // ----- Reservation view: formulář -----
    public string Place { get; init; } = "Where the item is";

    public string Quantity { get; init; } = "Quantity";

    public string CustomerName { get; init; } = "Customer name";

    public string CustomerPhone { get; init; } = "Phone";

    public string Until { get; init; } = "Hold until";

    /// <summary>The help under the date — the always-on counterpart of the 31-day rule.</summary>
    public string UntilHint { get; init; } =
      "Up to 31 days; after the date the item is released by itself.";

    public string Note { get; init; } = "Note";

    /// <summary>
    /// The label of the switch. TransferHint describes its on state and PickupThere its off state,
    /// and both name the shop through {place}.
    /// </summary>
    public string Transfer { get; init; } = "Request a transfer here";

    /// <summary>The hint under the switch, spelling out what it turns the hold into.</summary>
    public string TransferHint { get; init; } =
      "{place} sends the item to this shop; it stays reserved for the customer.";

    /// <summary>The hint with the switch off.</summary>
    public string PickupThere { get; init; } = "The customer picks it up at {place}.";

    public string AvailableHint { get; init; } = "Can be reserved: {qty}";

    public string Submit { get; init; } = "Reserve";

    public string ErrName { get; init; } = "Enter the customer name.";

    public string ErrQty { get; init; } = "Enter the quantity.";

    /// <summary>
    /// The shortage as seen before saving. ErrShort covers the same shortage when it only shows up
    /// at save time, with the remaining {qty}.
    /// </summary>
    public string ErrQtyTooMuch { get; init; } = "Not that many available.";

    public string ErrUntil { get; init; } = "Enter the date.";

    public string ErrUntilPast { get; init; } = "The date has passed.";

    /// <summary>
    /// States the same 31-day limit as UntilHint. If the limit changes, both texts must change
    /// together, or the help and the error contradict each other.
    /// </summary>
    public string ErrUntilFar { get; init; } = "No longer than 31 days.";

    /// <summary>No other shop to request the transfer from — the slot is empty.</summary>
    public string ErrPlace { get; init; } = "Choose the shop.";

    /// <summary>A race: someone sold or reserved it between the preview and the save.</summary>
    public string ErrShort { get; init; } = "Someone has just taken it: only {qty} left to reserve.";

    /// <summary>A race or a stale catalogue: the item has no stock record there any more.</summary>
    public string ErrUntracked { get; init; } =
      "Stock of this item is not tracked there — it cannot be reserved.";

    /// <summary>The server rejected the save without a known error.</summary>
    public string ErrSave { get; init; } = "The reservation was not saved. Try again.";

    /// <summary>The active-reservation cap of the location was reached.</summary>
    public string ErrTooMany { get; init; } =
      "Too many reservations at this shop — release the old ones first.";

    /// <summary>Training runs on the seeded catalogue where the stock does not exist.</summary>
    public string ErrTraining { get; init; } = "Not available in training mode.";

    /// <summary>The toast after a saved reservation.</summary>
    public string ReservedToast { get; init; } =
      "Reserved for {name} until {date} at {place}";

    // ----- Správa -----
    /// <summary>The toast after a requested transfer.</summary>
    public string TransferToast { get; init; } = "Transfer requested from {place}";

    /// <summary>
    /// The three groups split the list by who has to act: the customer picks up here, another shop
    /// asks this one to send, or this shop holds stock at another shop.
    /// </summary>
    public string GroupHere { get; init; } = "Waiting for the customer here";

    public string GroupToSend { get; init; } = "Other shops ask to send";

    public string GroupMine { get; init; } = "Reserved from here at other shops";

    public string ListEmpty { get; init; } = "No reservations.";

    /// <summary>
    /// One of three due states, with DueToday and Overdue. {n} takes the number of days left.
    /// </summary>
    public string DaysLeft { get; init; } = "{n} d. left";

    public string DueToday { get; init; } = "until today";

    public string Overdue { get; init; } = "overdue";

    public string FromPlace { get; init; } = "from {place}";

    public string ToPlace { get; init; } = "to {place}";

    public string StatusRequested { get; init; } = "transfer requested";

    public string StatusSent { get; init; } = "on the way";

    public string StatusPickup { get; init; } = "pick-up at {place}";

    public string HandOver { get; init; } = "Hand over";

    /// <summary>
    /// Tells the cashier that adding the line does not close the hold. Only a paid ticket closes
    /// it.
    /// </summary>
    public string HandOverHint { get; init; } =
      "Add to the ticket; the reservation is closed when the ticket is paid.";

    public string Release { get; init; } = "Release";

    public string MarkSent { get; init; } = "Sent";

    public string OpenTransfer { get; init; } = "Make the transfer";

    /// <summary>The confirmation text — releasing puts the item back on sale.</summary>
    public string ConfirmRelease { get; init; } =
      "Release the reservation of “{item}” for {name}? The item goes back on sale.";

    /// <summary>
    /// The wording carries the rule that marking as sent does not move stock; only the transfer
    /// document does. That is why it asks for the transfer in Inventory first. Keep {item} and
    /// {place} in an override.
    /// </summary>
    public string ConfirmSent { get; init; } =
      "Mark “{item}” as sent to {place}? Make the transfer in Inventory first — the stock moves only with the document.";

    public string ReleasedToast { get; init; } = "Reservation released";

    public string SentToast { get; init; } = "Marked as sent to {place}";

    public string HandedToast { get; init; } = "{item} for {name} — in the ticket";

    /// <summary>
    /// The other outcome of a hand-over next to HandedToast. The item never reached the ticket, so
    /// the cashier is asked to add it by hand.
    /// </summary>
    public string HandOverFailed { get; init; } =
      "Could not add the item to the ticket — add it by hand.";


    // ----- Stráž prodeje -----
    /// <summary>The title of the "reserved" notice shown before selling a reserved item.</summary>
    public string GuardTitle { get; init; } = "The item is reserved";
    /// <summary>The line of the notice that says how many units can be sold now.</summary>
    public string GuardLine { get; init; } =
      "“{item}”: {qty} can be sold now.";
    /// <summary>One breakdown line of the notice — one reservation.</summary>
    public string GuardHoldPos { get; init; } = "{qty} reserved for {name} until {date}";
    /// <summary>One breakdown line of the notice — a laid-away ticket holds the same stock.</summary>
    public string GuardHoldLayaway { get; init; } = "{qty} laid away for a customer";
    /// <summary>One breakdown line of the notice — a Payment Link holds the stock too.</summary>
    public string GuardHoldCheckout { get; init; } = "{qty} being paid online right now";

    /// <summary>The closing line of the notice — reason first, then action.</summary>
    public string GuardAsk { get; init; } =
      "If this is the customer of the reservation — hand it over. Otherwise remove the line or release the reservation in “Reserve”.";

    /// <summary>The "proceed" button — the sale may be right; the reservation is closed separately.</summary>
    public string GuardIsCustomer { get; init; } = "This is the customer — hand over";
    /// <summary>The "cancel" button — no sale; the selected line stays as it is.</summary>
    public string GuardCancel { get; init; } = "Do not sell";
    /// <summary>The notice of a quantity reserved beyond the free units — nothing may be sold.</summary>
    public string GuardBlocked { get; init; } =
      "These units are promised to another order — they cannot be sold now.";

    /// <summary>The tail of a failed hand-over — the item is sold, the reservation stays.</summary>
    public string FulfilFailed { get; init; } =
      "The reservation was not closed — release it in “Reserve”.";
  }
}
