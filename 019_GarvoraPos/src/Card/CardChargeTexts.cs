/*
 * Each accessor returns one line of the card-charge dialog by passing a fixed key and an English
 * text to the PosText indexer. The texts are worded for the states that CardChargeFlow sets:
 * charging, reconciling, declined or unavailable, unknown or manual with a paid/not-paid answer,
 * the recovery stages, and the hand-off of a reused or tip-bearing approval.
 */
namespace Garvora.Pos.Card;

/// <summary>
/// Texts of the till card-charge dialog — one shared catalogue for every till
/// surface that charges a card: the card-to-terminal dialog and the recovery
/// dialog. {name} / {amount} / {order} placeholders are filled by the till
/// page.
/// </summary>
public static class CardChargeTexts
{
    /// <summary>
    /// The first argument picks the catalogue entry, so renaming a key makes that accessor read a
    /// different entry.
    /// </summary>
    public static string Title(PosText t) => t["CardChargeTitle", "Card payment"];
    public static string ViaTerminal(PosText t) => t["CardChargeViaTerminal", "Card via terminal: {name}"];
    /// <summary>
    /// While this shows, the journal already holds a "sent" entry, so a till closed now leaves it
    /// for the recovery check on the next open.
    /// </summary>
    public static string Charging(PosText t) => t["CardChargeCharging", "Follow the prompts on the terminal «{name}» — {amount}"];
    public static string ChargingHint(PosText t) => t["CardChargeChargingHint", "Do not close the till until the terminal answers."];
    public static string Reconciling(PosText t) => t["CardChargeReconciling", "Checking the payment with the terminal «{name}»…"];
    /// <summary>
    /// Declined and Unavailable both say nothing was charged: the flow clears the journal entry on
    /// each of these outcomes.
    /// </summary>
    public static string Declined(PosText t) => t["CardChargeDeclined", "The terminal declined the payment — the card was not charged."];
    public static string Unavailable(PosText t) => t["CardChargeUnavailable", "The terminal is unavailable — the card was not charged."];
    public static string ReasonPrefix(PosText t) => t["CardChargeReasonPrefix", "Reason: "];
    public static string Retry(PosText t) => t["CardChargeRetry", "Try again"];
    public static string OtherMethod(PosText t) => t["CardChargeOtherMethod", "Another payment method"];
    public static string UnknownTitle(PosText t) => t["CardChargeUnknownTitle", "Payment result unknown"];
    public static string UnknownBody(PosText t) => t["CardChargeUnknownBody", "The terminal did not confirm the result of {amount}. Check the terminal screen or its slip: did the money go through? Your answer is recorded in the risk journal."];
    public static string ManualBody(PosText t) => t["CardChargeManualBody", "Enter {amount} on the terminal and check its slip: did the payment go through? Your answer is recorded in the risk journal."];
    /// <summary>
    /// These are the two answers the flow's summary quotes for OperatorResolves(true) and
    /// OperatorResolves(false).
    /// </summary>
    public static string Paid(PosText t) => t["CardChargePaid", "Money went through"];
    public static string NotPaid(PosText t) => t["CardChargeNotPaid", "Not charged"];
    /// <summary>
    /// These match the Recovery stages Checking, Approved and Unknown; RecoveryDeclined matches the
    /// Declined state that a recovery check can end in.
    /// </summary>
    public static string RecoveryChecking(PosText t) => t["CardChargeRecoveryChecking", "An unfinished card payment ({amount}, order {order}) — checking it with the terminal…"];
    /// <summary>
    /// Charging the order again is safe here because StartAsync reopens a journaled approval for
    /// the same order and amount instead of charging it again.
    /// </summary>
    public static string RecoveryApproved(PosText t) => t["CardChargeRecoveryApproved", "The card was already charged {amount} for order {order}, but the sale is not recorded yet. Pay this order by card again — the payment is counted without a second charge."];
    public static string RecoveryUnknown(PosText t) => t["CardChargeRecoveryUnknown", "An unfinished card payment ({amount}, order {order}): the terminal does not know its result. Check the terminal or its slip."];
    public static string RecoveryDeclined(PosText t) => t["CardChargeRecoveryDeclined", "The unfinished card payment did not go through — the order is unpaid."];
    /// <summary>
    /// Goes with RecoveryDismissApproved, which clears the journal entry without handing the
    /// payment to the till.
    /// </summary>
    public static string RecoveryDismiss(PosText t) => t["CardChargeRecoveryDismiss", "Sale recorded another way"];
    public static string RecoveryDismissHint(PosText t) => t["CardChargeRecoveryDismissHint", "To return the money to the guest, void or refund on the till PC or on the terminal."];
    public static string RecoveryTipIncluded(PosText t) => t["CardChargeRecoveryTipIncluded", "Incl. tip on the terminal: {amount} — recorded as a tip, not on the receipt."];
    public static string RecoveryTipUnknown(PosText t) => t["CardChargeRecoveryTipUnknown", "The guest may have added a tip on the terminal, but its amount is not known yet — it will be checked again when the payment is recorded."];
    /// <summary>
    /// Goes with HideRecovery, which keeps the journal entry for the next till-page open.
    /// </summary>
    public static string Later(PosText t) => t["CardChargeLater", "Later"];
    public static string Close(PosText t) => t["CardChargeClose", "Close"];
    /// <summary>
    /// Goes with StartAsync's reuse path, which hands the journaled approval to onApproved under
    /// its original OpId.
    /// </summary>
    public static string Reused(PosText t) => t["CardChargeReused", "The card was already charged for this order — recording the payment without a second charge."];
    public static string ReaderTipUnrecorded(PosText t) => t["CardChargeReaderTipUnrecorded", "The guest may have added a tip on the terminal, but the terminal did not report its amount — the tip is not in the order. Check the terminal slip; the case is recorded in the risk journal."];
}
