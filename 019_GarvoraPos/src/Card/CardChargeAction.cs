/*
 * Choices a card-charge retry, operator or recovery prompt can take.
 */
namespace Garvora.Pos.Card;

public enum CardChargeAction {
    Retry, OtherMethod,
    OperatorPaid, OperatorNotPaid,
    RecoveryPaid, RecoveryNotPaid, RecoveryDismissApproved, RecoveryHide,
}
