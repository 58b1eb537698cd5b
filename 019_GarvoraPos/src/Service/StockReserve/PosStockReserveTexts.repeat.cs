/*
 * Declares the text properties of the partial PosStockReserveTexts record. Each one is an
 * init-only string that starts as the empty string, so an instance built with no initializers
 * shows blank text everywhere. Callers set only the texts they need, either in an object
 * initializer or in a with expression that copies an existing set and replaces some of its values.
 */
namespace Garvora.Pos.Service.StockReserve;

// Repeat of the properties of PosStockReserveTexts.Strings.cs (same names, blank defaults); left out of the build.
public sealed partial record PosStockReserveTexts
{
    /// <summary>
    /// Because these properties are init-only, a text can be changed only when the record is
    /// created or copied with a with expression. Record equality compares each of these values, so
    /// two text sets that differ in a single string are not equal.
    /// </summary>
    public string CmdNetwork { get; init; } = "";
    public string CmdReserve { get; init; } = "";
    public string HintNetwork { get; init; } = "";
    public string HintNoLine { get; init; } = "";
    public string HintReserve { get; init; } = "";
    public string HintList { get; init; } = "";
    public string TitleStock { get; init; } = "";
    public string TitleReserve { get; init; } = "";
    public string TitleList { get; init; } = "";
    public string TabStock { get; init; } = "";
    public string TabReserve { get; init; } = "";
    public string TabList { get; init; } = "";
    public string Close { get; init; } = "";
    public string Refresh { get; init; } = "";
    public string Loading { get; init; } = "";
    public string LoadError { get; init; } = "";
    public string Retry { get; init; } = "";
    public string Unavailable { get; init; } = "";
    public string Untracked { get; init; } = "";
    public string Here { get; init; } = "";
    public string ColPlace { get; init; } = "";
    public string ColStock { get; init; } = "";
    public string ColReserved { get; init; } = "";
    public string ColAvailable { get; init; } = "";
    public string ReserveAt { get; init; } = "";
    public string Nowhere { get; init; } = "";
    public string Place { get; init; } = "";
    public string Quantity { get; init; } = "";
    public string CustomerName { get; init; } = "";
    public string CustomerPhone { get; init; } = "";
    public string Until { get; init; } = "";
    public string UntilHint { get; init; } = "";
    public string Note { get; init; } = "";
    public string Transfer { get; init; } = "";
    public string TransferHint { get; init; } = "";
    public string PickupThere { get; init; } = "";
    public string AvailableHint { get; init; } = "";
    public string Submit { get; init; } = "";
    public string ErrName { get; init; } = "";
    public string ErrQty { get; init; } = "";
    public string ErrQtyTooMuch { get; init; } = "";
    public string ErrUntil { get; init; } = "";
    public string ErrUntilPast { get; init; } = "";
    public string ErrUntilFar { get; init; } = "";
    public string ErrPlace { get; init; } = "";
    public string ErrShort { get; init; } = "";
    public string ErrUntracked { get; init; } = "";
    public string ErrSave { get; init; } = "";
    public string ErrTooMany { get; init; } = "";
    public string ErrTraining { get; init; } = "";
    public string ReservedToast { get; init; } = "";
    public string TransferToast { get; init; } = "";
    public string GroupHere { get; init; } = "";
    public string GroupToSend { get; init; } = "";
    public string GroupMine { get; init; } = "";
    public string ListEmpty { get; init; } = "";
    public string DaysLeft { get; init; } = "";
    public string DueToday { get; init; } = "";
    public string Overdue { get; init; } = "";
    public string FromPlace { get; init; } = "";
    public string ToPlace { get; init; } = "";
    public string StatusRequested { get; init; } = "";
    public string StatusSent { get; init; } = "";
    public string StatusPickup { get; init; } = "";
    public string HandOver { get; init; } = "";
    public string HandOverHint { get; init; } = "";
    public string Release { get; init; } = "";
    public string MarkSent { get; init; } = "";
    public string OpenTransfer { get; init; } = "";
    public string ConfirmRelease { get; init; } = "";
    public string ConfirmSent { get; init; } = "";
    public string ReleasedToast { get; init; } = "";
    public string SentToast { get; init; } = "";
    public string HandedToast { get; init; } = "";
    public string HandOverFailed { get; init; } = "";
    public string GuardTitle { get; init; } = "";
    public string GuardLine { get; init; } = "";
    public string GuardHoldPos { get; init; } = "";
    public string GuardHoldLayaway { get; init; } = "";
    public string GuardHoldCheckout { get; init; } = "";
    public string GuardAsk { get; init; } = "";
    public string GuardIsCustomer { get; init; } = "";
    public string GuardCancel { get; init; } = "";
    public string GuardBlocked { get; init; } = "";
    public string FulfilFailed { get; init; } = "";
}
