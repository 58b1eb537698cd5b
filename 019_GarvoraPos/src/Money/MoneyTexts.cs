/*
 * Builds the user-facing strings of the money and stored-value screens. Each method looks up a key
 * in the PosText table and falls back to the English default written beside it; some then fill
 * {placeholders} with prices formatted by OrderDisplay.FormatPrice. Reject and check enums from
 * the gift card, corporate, debt repayment and tip flows each map to one message, and unmatched
 * values get a generic text. Amounts arrive either as doubles in major units or as long minor
 * units; the minor ones go through the private Price helper.
 */
using Garvora.Orders.Logic;

namespace Garvora.Pos.Money;

/// <summary>The money & stored-value screens' texts with their English defaults.</summary>
public static class MoneyTexts
{
    /// <summary>
    /// English default for when a manager must approve the debt; its three placeholders are filled
    /// by DebtLimitExceeded.
    /// </summary>
    public const string EnDebtLimitExceeded =
        "Debt limit exceeded: {balance} + {amount} > {limit}. Manager approval required.";

    /// <summary>
    /// English default picked when the gate is Confirm, where the cashier may confirm the override
    /// themselves.
    /// </summary>
    public const string EnDebtLimitExceededSelf =
        "Debt limit exceeded: {balance} + {amount} > {limit}. You may exceed it — confirm the override.";

    // ---- Cash ----
    public static string CashReceived(PosText t) => t["CashTenderReceived", "Cash received"];
    public static string CashReceivedHint(PosText t) => t["CashTenderReceivedHint", "Empty — exact amount, no change"];
    public static string CashExact(PosText t) => t["CashTenderExact", "Exact"];

    /// <summary>
    /// The amount is formatted with its currency before it replaces {amount}; CashNotEnough below
    /// follows the same pattern.
    /// </summary>
    public static string CashChange(PosText t, double amount, string currency) =>
        PosText.Fill(t["CashTenderChange", "Change: {amount}"],
            ("amount", OrderDisplay.FormatPrice(amount, currency)));

    public static string CashNotEnough(PosText t, double amount, string currency) =>
        PosText.Fill(t["CashTenderNotEnough", "Not enough: {amount} short"],
            ("amount", OrderDisplay.FormatPrice(amount, currency)));

    /// <summary>
    /// Any kind other than Shortage or Overage, including an undefined enum value, reads as an
    /// exact match.
    /// </summary>
    public static string Discrepancy(PosText t, DiscrepancyKind kind) => kind switch
    {
        DiscrepancyKind.Shortage => t["PosShortage", "Shortage"],
        DiscrepancyKind.Overage => t["PosOverage", "Overage"],
        _ => t["PosExactMatch", "Exact match"],
    };

    public static string RefundNothing(PosText t) => t["PosRefundNothing", "Choose what to return"];
    public static string RefundExceeds(PosText t) => t["PosRefundExceeds", "Amount exceeds the refundable balance"];
    public static string SaveError(PosText t) => t["PosSaveError", "Failed to save"];

    // ---- PIN ----
    public static string PinHint(PosText t, PinPadRequest request)
    {
        // Approval kinds are tested in order. An Approve request of any other kind falls through
        // to the debt-limit hint, and any request that is not Approve gets the cashier-switch hint
        // with no detail.
        var (hint, detail) = request switch
        {
            PinPadRequest.Approve { Kind: ApprovalKind.Discount, Detail: var d } =>
                (t["PosPinApproveHintDiscount", "Discount {detail} exceeds your limit — enter a manager PIN"], d),
            PinPadRequest.Approve { Kind: ApprovalKind.Void, Detail: var d } =>
                (t["PosPinApproveHintVoid", "Cancelling this order requires a manager PIN"], d),
            PinPadRequest.Approve { Kind: ApprovalKind.Refund, Detail: var d } =>
                (t["PosPinApproveHintRefund", "Refund {detail} requires a manager PIN"], d),
            PinPadRequest.Approve { Kind: ApprovalKind.Reprint, Detail: var d } =>
                (t["ServiceCopyReprintHint", "Receipt copy {detail} — enter a manager PIN"], d),
            PinPadRequest.Approve { Detail: var d } =>
                (t["StoredValuePinApproveHintDebt",
                    "Debt limit exceeded ({detail}) — enter a manager PIN"], d),
            _ => (t["PosPinSwitchHint", "Enter your PIN to become the active cashier on this terminal"], null),
        };
        // Uses a plain ordinal replace rather than PosText.Fill, and a null detail becomes an
        // empty string. Trim only clears whitespace at the two ends of the text. With detail
        // "15%", the discount hint reads "Discount 15% exceeds your limit — enter a manager PIN".
        return hint.Replace("{detail}", detail ?? "", StringComparison.Ordinal).Trim();
    }

    // ---- Gift card ----
    public static string GiftCardPayMethod(PosText t) => t["StoredValueGcPayMethod", "Gift card"];
    /// <summary>
    /// Same English default as CorporateNothingDue, but the separate key lets each be translated on
    /// its own.
    /// </summary>
    public static string GiftCardNothingDue(PosText t) => t["StoredValueGcNothingDue", "Nothing left to pay"];

    /// <summary>
    /// Any reason not listed, including an undefined value, gets the generic charge failure text.
    /// </summary>
    public static string GiftCardError(PosText t, GiftCardReject reason) => reason switch
    {
        GiftCardReject.NotFound => t["StoredValueGcErrNotFound", "Card not found"],
        GiftCardReject.Disabled => t["StoredValueGcErrDisabled", "Card is blocked"],
        GiftCardReject.Expired => t["StoredValueGcErrExpired", "Card has expired"],
        GiftCardReject.NoBalance => t["StoredValueGcErrEmpty", "No balance on the card"],
        GiftCardReject.CurrencyMismatch => t["StoredValueGcErrCurrency", "Card is in another currency"],
        _ => t["StoredValueGcErrGeneric", "Could not charge the gift card"],
    };

    /// <summary>
    /// Both amounts are minor units passed through Price, and the applied amount and remaining
    /// balance are joined by a middle dot.
    /// </summary>
    public static string GiftCardApplied(PosText t, long appliedMinor, long balanceMinor, string currency) =>
        $"{t["StoredValueGcApplied", "Charged from the card"]}: {Price(appliedMinor, currency)} · " +
        $"{t["StoredValueGcRemaining", "Card balance"]}: {Price(balanceMinor, currency)}";

    public static string GiftCardSaleReceiptLine(PosText t) =>
        t["StoredValueGcSaleReceiptLine", "Gift card"];

    public static string GiftCardSaleAmountRequired(PosText t) =>
        t["StoredValueGcSaleAmountRequired", "Enter the face value"];

    public static string GiftCardSaleError(PosText t) =>
        t["StoredValueGcSaleError", "Could not issue the gift card"];

    // ---- Corporate ----
    public static string CorporatePayMethod(PosText t) => t["StoredValueCorpPayMethod", "Corporate account"];
    public static string CorporateTicketLabel(PosText t) => t["StoredValueCorpTicketLabel", "Corporate account"];

    public static string CorporateAlreadyApplied(PosText t) =>
        t["StoredValueCorpAlreadyApplied", "Corporate payment already applied"];

    public static string CorporateNothingDue(PosText t) =>
        t["StoredValueCorpNothingDue", "Nothing left to pay"];

    /// <summary>
    /// AlreadyApplied and NothingDue reuse the standalone methods, so both paths show identical
    /// wording.
    /// </summary>
    public static string CorporateError(PosText t, CorporateReject reason) => reason switch
    {
        CorporateReject.NotFound => t["StoredValueCorpErrNotFound", "Account not found"],
        CorporateReject.Inactive => t["StoredValueCorpErrInactive", "Account is inactive"],
        CorporateReject.Insufficient => t["StoredValueCorpErrInsufficient", "Insufficient balance"],
        CorporateReject.OverAllowance => t["StoredValueCorpErrOverAllowance", "Spending limit exceeded"],
        CorporateReject.OverCreditLimit => t["StoredValueCorpErrOverCreditLimit", "Company limit exceeded"],
        CorporateReject.AlreadyApplied => CorporateAlreadyApplied(t),
        CorporateReject.NothingDue => CorporateNothingDue(t),
        _ => t["StoredValueCorpErrGeneric", "Could not charge the account"],
    };

    /// <summary>
    /// The redeemed amount is in minor units, so it goes through Price rather than straight to
    /// FormatPrice.
    /// </summary>
    public static string CorporateApplied(PosText t, long redeemedMinor, string currency) =>
        $"{CorporateTicketLabel(t)}: {Price(redeemedMinor, currency)}";

    // ---- Debt ----
    public static string DebtPayMethod(PosText t) => t["StoredValueDebtPayMethod", "On credit (debt)"];
    public static string DebtError(PosText t) => t["StoredValueDebtError", "Could not record the debt"];
    public static string DebtNothingDue(PosText t) =>
        t["StoredValueDebtNothingDue", "Nothing left to pay on this bill"];

    public static string DebtPhoneInvalid(PosText t) =>
        t["StoredValueDebtPhoneInvalid", "Enter a valid phone number"];

    /// <summary>
    /// Shown when payment is attempted without an open cash shift.
    /// </summary>
    public static string ShiftRequired(PosText t) =>
        t["StoredValueShiftRequired", "Open a cash shift to take payment"];

    public static string OrderLoading(PosText t) =>
        t["StoredValueOrderLoading", "The order is still loading — try again in a moment"];

    /// <summary>
    /// Gives the same three figures as DebtLimitExceeded without the surrounding sentence. Balance
    /// and amount are already major units, but the limit is minor units divided by 100, so a
    /// limitMinor of 50000 is formatted as 500; a null limit shows as 0.
    /// </summary>
    public static string DebtLimitDetail(double balance, double amount, long? limitMinor, string currency) =>
        OrderDisplay.FormatPrice(balance, currency) + " + " +
        OrderDisplay.FormatPrice(amount, currency) + " > " +
        OrderDisplay.FormatPrice((limitMinor ?? 0) / 100.0, currency);

    /// <summary>
    /// The Confirm gate selects the self-override key and its English fallback; every other gate
    /// value selects the manager-approval pair.
    /// </summary>
    public static string DebtLimitExceeded(
        PosText t, DebtLimitGate gate, double balance, double amount, long? limitMinor, string currency)
    {
        var key = gate == DebtLimitGate.Confirm ? "StoredValueDebtLimitExceededSelf" : "StoredValueDebtLimitExceeded";
        var fallback = gate == DebtLimitGate.Confirm ? EnDebtLimitExceededSelf : EnDebtLimitExceeded;
        // The limit is converted the same way as in DebtLimitDetail: null becomes 0, then minor
        // units are divided by 100.
        return PosText.Fill(t[key, fallback],
            ("balance", OrderDisplay.FormatPrice(balance, currency)),
            ("amount", OrderDisplay.FormatPrice(amount, currency)),
            ("limit", OrderDisplay.FormatPrice((limitMinor ?? 0) / 100.0, currency)));
    }

    public static string DebtApplied(PosText t, double amount, string currency) =>
        t["StoredValueDebtApplied", "Recorded as debt"] + ": " + OrderDisplay.FormatPrice(amount, currency);

    // ---- Customer debt repayment ----
    public static string RepayError(PosText t, RepayCheck check) => check switch
    {
        RepayCheck.Empty => t["StoredValueDebtRepayAmountRequired", "Enter the payment amount"],
        RepayCheck.TooMuch => t["StoredValueDebtRepayTooMuch", "More than the outstanding debt"],
        _ => null,
    };

    /// <summary>
    /// The amount is a major-unit double, formatted directly without Price.
    /// </summary>
    public static string DebtRepayDone(PosText t, double amount, string currency) =>
        t["StoredValueDebtRepayDone", "Debt payment received"] + ": " + OrderDisplay.FormatPrice(amount, currency);

    public static string DebtRepayReceiptLine(PosText t) =>
        t["StoredValueDebtRepayReceiptLine", "Debt repayment"];

    // ---- Tip after payment ----
    public static string TipAfterOpen(PosText t) => t["TipAfterOpen", "Add tip"];
    public static string TipAfterTitle(PosText t) => t["TipAfterTitle", "Tip after payment"];
    public static string TipAfterHint(PosText t) => t["TipAfterHint",
        "The guest decided to tip after paying. The tip is added to this bill as a separate payment " +
        "(not part of revenue, no fiscal receipt); a card tip is charged on the terminal as a separate transaction."];
    public static string TipAfterCustom(PosText t) => t["TipAfterCustom", "Custom amount"];
    public static string TipAfterMethod(PosText t) => t["TipAfterMethod", "How the tip is paid"];
    public static string TipAfterConfirm(PosText t) => t["TipAfterConfirm", "Add tip"];
    public static string TipAfterLine(PosText t) => t["TipAfterLine", "Tip after payment"];
    /// <summary>
    /// Puts a fullwidth plus before the Open label and the numero sign before the order number;
    /// with English defaults, order 42 gives "＋ Add tip · №42".
    /// </summary>
    public static string TipAfterBar(PosText t, int orderNumber) => $"＋ {TipAfterOpen(t)} · №{orderNumber}";

    public static string TipAfterDone(PosText t, double amount, string currency) =>
        t["TipAfterDone", "Tip added"] + ": " + OrderDisplay.FormatPrice(amount, currency);

    /// <summary>
    /// A null reason falls back to the general save error and "other_shift" has its own text; any
    /// other reason string reads as the bill not being paid at the register.
    /// </summary>
    public static string TipAfterRefusal(PosText t, string reason) => reason switch
    {
        null => SaveError(t),
        "other_shift" => t["TipAfterOtherShift",
            "This bill was closed by another shift — a tip can only be added during the shift that closed it."],
        _ => t["TipAfterNotPaid",
            "The bill is not paid at the register (or was refunded) — there is nothing to add a tip to."],
    };

    /// <summary>
    /// Turns minor units into an amount with BillMoney.FromMinor, then formats it in the same
    /// currency; the gift card and corporate texts use it.
    /// </summary>
    private static string Price(long minor, string currency) => OrderDisplay.FormatPrice(
        Orders.Bill.BillMoney.FromMinor(minor, currency), currency);
}
