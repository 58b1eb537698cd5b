/*
 * Supplies the controller's user-facing messages by looking each one up in a PosText table under a
 * fixed key, with an English text passed beside that key. One PosText, chosen at construction,
 * backs every property, and each property reads it afresh on every access, so nothing is cached
 * here.
 */
namespace Garvora.Pos.Controller;
/// <summary>Controller-owned POS message texts.</summary>
public sealed class PosControllerTexts
{
    /// <summary>
    /// The only state, set once in the constructor and never reassigned afterwards.
    /// </summary>
    readonly PosText _t;
    /// <summary>
    /// A null argument falls back to PosText.En, so _t is never null after construction and the
    /// property getters below always have a table to read.
    /// </summary>
    public PosControllerTexts(PosText? text = null) { _t = text ?? PosText.En; }
    public string ErrorNoLocation => _t["PosErrorNoLocation", "No location available"];
    public string PreorderSaved => _t["PreorderSaved", "Pre-order saved — the kitchen gets it when the guests arrive"];
    /// <summary>
    /// The {n} placeholder comes back as literal text because the property does no substitution, so
    /// the caller must replace it with the course number before showing the message.
    /// </summary>
    public string PreorderReleased => _t["PreorderReleased", "Pre-order released: course {n} sent to the kitchen"];
    /// <summary>
    /// {name} likewise stays literal here and has to be filled in by the caller, as in the other
    /// messages that carry it.
    /// </summary>
    public string PreorderReleasedOnArrival => _t["PreorderReleasedOnArrival", "{name}: guests arrived — the pre-order went to the kitchen"];
    public string PreorderNothingToRelease => _t["PreorderNothingToRelease", "Save the pre-order first — there is nothing to send yet"];
    public string PreorderReleaseFailed => _t["PreorderReleaseFailed", "Could not release the pre-order — check the connection and try again"];
    public string PreorderAlreadyPaid => _t["PreorderAlreadyPaid", "This booking’s bill is already paid"];
    public string PreorderReleaseHoldsFailed => _t["PreorderReleaseHoldsFailed", "The pre-order was sent, but its held lines were not released — release them on the bill"];
    public string PreorderOverQuota => _t["PreorderOverQuota", "Added beyond the pre-order — it goes to the kitchen now"];
    public string ChooseLocation => _t["PosChooseLocation", "Choose a location to take the order"];
    public string GuestAllergyNotSaved => _t["PosGuestAllergyNotSaved", "The guest's allergy note was not saved — try again"];
    public string RuTapeRefused => _t["PosTakingRuTapeRefused", "Some lines can't be sold remotely — remove them to send the order"];
    public string PreorderOpenFailed => _t["PreorderOpenFailed", "Could not open the booking’s bill — check the connection and try again"];
    public string Uncategorized => _t["PosUncategorized", "Other"];
    public string FlashActionFailed => _t["PosFlashActionFailed", "Action failed"];
    public string FiscalPrinted => _t["PosFiscalPrinted", "Fiscal receipt printed"];
    public string FiscalSkipped => _t["PosFiscalSkipped", "No fiscal device at this location — receipt was not fiscalized"];
    public string FiscalFailed => _t["PosFiscalFailed", "Fiscal receipt failed"];
    /// <summary>
    /// The leading space is part of the text so it can be appended straight onto another fiscal
    /// message.
    /// </summary>
    public string FiscalViaLanSuffix => _t["PosFiscalViaLanSuffix", " (LAN)"];
    public string CountedCash => _t["PosCountedCash", "Counted cash"];
    public string ExpectedCash => _t["PosExpectedCash", "Expected in drawer"];
    public string Refund => _t["PosRefund", "Refund"];
    /// <summary>
    /// {ref} is returned unreplaced, so the caller must put the offline reference in its place.
    /// </summary>
    public string OfflineOrderQueued => _t["PosOfflineOrderQueued", "Saved offline #{ref}"];
    public string FiscalOfflineNoBridge => _t["PosFiscalOfflineNoBridge", "Offline: no local fiscal device — receipt not fiscalized"];
    public string FiscalServiceLine => _t["PosFiscalServiceLine", "Service charge"];
    /// <summary>
    /// The keys don't all share the Pos prefix, and each is passed exactly as written, so renaming
    /// a key changes which entry is looked up.
    /// </summary>
    public string PackagingLine => _t["BillPackagingFee", "Packaging"];
    public string DeliveryLine => _t["BillDeliveryFee", "Delivery"];
    public string PayNoDetailsNoReceipt => _t["PosPayNoDetailsNoReceipt", "Order details unavailable — receipt and fiscal print were skipped"];
    public string EgaisSaleRefused => _t["PosTakingEgaisSaleRefused", "{name}: alcohol that must be recorded in EGAIS can't be sold on the Android till — ring it up on the web POS."];
    /// <summary>
    /// {target} is left for the caller to replace with the bill this one was merged into.
    /// </summary>
    public string BillMergedRefused => _t["PosTakingBillMergedRefused", "This bill was merged into {target} — open that bill to take payment."];
    public string MarkingSaleRefused => _t["PosTakingMarkingSaleRefused", "{name}: goods with a mandatory Chestny ZNAK marking code can't be sold on the Android till — its receipt doesn't carry the code. Ring it up on the web POS."];
    public string AlcoholRemoteRefused => _t["PosTakingAlcoholRemoteRefused", "{name}: alcohol can't be sold for delivery or for a pickup ordered remotely — remote sale of alcohol is prohibited."];
    public string SyncPaymentUncertain => _t["SyncPaymentUncertain", "The previous payment for this order is still being checked — do not charge again"];
    public string SyncJournalWriteFailed => _t["SyncJournalWriteFailed", "Not saved on the device — try again"];
    public string SyncEditPending => _t["SyncEditPending", "Change is waiting for connection — not confirmed yet"];
    /// <summary>
    /// Exposes the same table held in _t, so callers can look up keys that no property here wraps.
    /// </summary>
    public PosText Text => _t;
}
