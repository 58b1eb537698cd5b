using Garvora.Orders.Bill;
using Garvora.Orders.Logic;

namespace Garvora.Pos.Money;

/// <summary>
/// Money-subsystem reasons and results → user-facing localized messages.
///
/// User-facing text is a <b>resource, not a code constant</b>: the money subsystem
/// works with <b>keys + context</b>, and the language is chosen by the client, which
/// passes its lookup as <see cref="PosText"/>. The English strings below are the
/// <b>fallback default</b>, used when the key is missing from the resource.
/// </summary>
public static class MoneyTexts
{
    /// <summary>
    /// Fallback for the manager-approval gate; the {balance}, {amount} and {limit} placeholders are
    /// filled by DebtLimitExceeded, so a translation must keep those three names.
    /// </summary>
    public const string EnDebtLimitExceeded =
        "Debt limit exceeded: {balance} + {amount} > {limit}. Manager approval required.";

    /// <summary>
    /// Self-service: the only gate is a positive confirmation of the override,
    /// without an approval ticket.
    /// </summary>
    public const string EnDebtLimitExceededSelf =
        "Debt limit exceeded: {balance} + {amount} > {limit}. You may exceed it — confirm the override.";

    // ---- Engines (reject → text) ----

    public static string CashReceived(PosText t)
        => t["CashTenderReceived", "Cash received"];
    /// <summary>
    /// Hint under the cash-received field: leaving it empty means the exact amount, so no change is
    /// computed.
    /// </summary>
    public static string CashReceivedHint(PosText t)
        => t["CashTenderReceivedHint", "Empty — exact amount, no change"];
    public static string CashExact(PosText t)
        => t["CashTenderExact", "Exact"];

    /// <summary>
    /// The amount is already in major units (double), unlike the gift-card and corporate texts,
    /// which take minor units and convert through Price.
    /// </summary>
    public static string CashChange(PosText t, double amount, string currency)
        => PosText.Fill(t["CashTenderChange", "Change: {amount}"],
            ("amount", OrderDisplay.FormatPrice(amount, currency)));

    /// <summary>
    /// Same major-unit amount as CashChange; the caller passes the shortfall, not the tendered sum.
    /// </summary>
    public static string CashNotEnough(PosText t, double amount, string currency)
        => PosText.Fill(t["CashTenderNotEnough", "Not enough: {amount} short"],
            ("amount", OrderDisplay.FormatPrice(amount, currency)));

    /// <summary>
    /// Any kind other than Shortage or Overage, including values added later, reads as an exact
    /// match.
    /// </summary>
    public static string Discrepancy(PosText t, DiscrepancyKind kind) => kind switch
    {
        DiscrepancyKind.Shortage => t["PosShortage", "Shortage"],
        DiscrepancyKind.Overage => t["PosOverage", "Overage"],
        _ => t["PosExactMatch", "Exact match"],
    };

    /// <summary>
    /// Shown when a refund is attempted with nothing selected.
    /// </summary>
    public static string RefundNothing(PosText t)
        => t["PosRefundNothing", "Choose what to return"];

    /// <summary>
    /// Shown when the requested refund is larger than what is still refundable on the bill.
    /// </summary>
    public static string RefundExceeds(PosText t)
        => t["PosRefundExceeds", "Amount exceeds the refundable balance"];

    /// <summary>
    /// Shared generic save failure; TipAfterRefusal also falls back to it when the server gives no
    /// reason.
    /// </summary>
    public static string SaveError(PosText t)
        => t["PosSaveError", "Failed to save"];

    /// <summary>
    /// The approval prompt under the PIN dots. <see cref="PinPadRequest.Approve.Detail"/>
    /// (e.g. debt accounting — "127,500 + 45,000 > 100,000") is machine data, so it is
    /// substituted into the template as is rather than re-formatted here. A switch request
    /// has no detail. The English defaults are the fallback only.
    /// </summary>
    public static string PinHint(PosText t, PinPadRequest request)
    {
        // A switch request carries no detail, so it pairs with null; any approval kind not listed,
        // such as debt, gets the debt-limit wording.
        var (template, detail) = request switch
        {
            PinPadRequest.Approve a => (a.Kind switch
            {
                ApprovalKind.Discount => t["PosPinApproveHintDiscount",
                    "Discount {detail} exceeds your limit — enter a manager PIN"],
                ApprovalKind.Void => t["PosPinApproveHintVoid",
                    "Cancelling this order requires a manager PIN"],
                ApprovalKind.Refund => t["PosPinApproveHintRefund",
                    "Refund {detail} requires a manager PIN"],
                ApprovalKind.Reprint => t["ServiceCopyReprintHint",
                    "Receipt copy {detail} — enter a manager PIN"],
                _ => t["StoredValuePinApproveHintDebt",
                    "Debt limit exceeded ({detail}) — enter a manager PIN"],
            }, a.Detail),
            _ => (t["PosPinSwitchHint",
                "Enter your PIN to become the active cashier on this terminal"], null),
        };
        // Templates without {detail} pass through unchanged; a null detail becomes empty, and Trim
        // drops the edge whitespace a blank detail could leave.
        return template.Replace("{detail}", detail ?? "", System.StringComparison.Ordinal).Trim();
    }

    // ---- Gift-card acquiring (tender + sale) ----

    /// <summary>The split-pay method button ("gift card").</summary>
    public static string GiftCardPayMethod(PosText t)
        => t["StoredValueGcPayMethod", "Gift card"];

    /// <summary>No balance remains on the bill for a further charge.</summary>
    public static string GiftCardNothingDue(PosText t)
        => t["StoredValueGcNothingDue", "Nothing left to pay"];

    /// <summary>Card-reject reason → text.</summary>
    public static string GiftCardError(PosText t, GiftCardReject reason) => reason switch
    {
        GiftCardReject.NotFound => t["StoredValueGcErrNotFound", "Card not found"],
        GiftCardReject.Disabled => t["StoredValueGcErrDisabled", "Card is blocked"],
        GiftCardReject.Expired => t["StoredValueGcErrExpired", "Card has expired"],
        GiftCardReject.NoBalance => t["StoredValueGcErrEmpty", "No balance on the card"],
        GiftCardReject.CurrencyMismatch => t["StoredValueGcErrCurrency", "Card is in another currency"],
        _ => t["StoredValueGcErrGeneric", "Could not charge the gift card"],
    };

    /// <summary>Ticket: how much the card covered + what's left on it.</summary>
    public static string GiftCardApplied(PosText t, long appliedMinor, long balanceMinor, string currency)
        => $"{t["StoredValueGcApplied", "Charged from the card"]}: {Price(appliedMinor, currency)} · {t["StoredValueGcRemaining", "Card balance"]}: {Price(balanceMinor, currency)}";

    /// <summary>The receipt's gift-card payment line.</summary>
    public static string GiftCardSaleReceiptLine(PosText t)
        => t["StoredValueGcSaleReceiptLine", "Gift card"];

    /// <summary>The issue dialog asks for a face value.</summary>
    public static string GiftCardSaleAmountRequired(PosText t)
        => t["StoredValueGcSaleAmountRequired", "Enter the face value"];

    /// <summary>The card could not be issued.</summary>
    public static string GiftCardSaleError(PosText t)
        => t["StoredValueGcSaleError", "Could not issue the gift card"];

    // ---- Corporate account (tender) ----

    /// <summary>The split-pay method button ("corporate account").</summary>
    public static string CorporatePayMethod(PosText t)
        => t["StoredValueCorpPayMethod", "Corporate account"];

    /// <summary>
    /// Shared by the ticket line in CorporateApplied, so renaming this key changes both places.
    /// </summary>
    public static string CorporateTicketLabel(PosText t)
        => t["StoredValueCorpTicketLabel", "Corporate account"];

    /// <summary>A second charge—a corporate payment is applied once per bill.</summary>
    public static string CorporateAlreadyApplied(PosText t)
        => t["StoredValueCorpAlreadyApplied", "Corporate payment already applied"];

    /// <summary>
    /// Reached directly and through CorporateError's NothingDue case, so both show the same text.
    /// </summary>
    public static string CorporateNothingDue(PosText t)
        => t["StoredValueCorpNothingDue", "Nothing left to pay"];

    /// <summary>Account-reject reason → text.</summary>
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

    /// <summary>Ticket: how much the account covered.</summary>
    public static string CorporateApplied(PosText t, long redeemedMinor, string currency)
        => $"{CorporateTicketLabel(t)}: {Price(redeemedMinor, currency)}";

    // ---- Debt (tender) ----

    /// <summary>The split-pay method button ("on credit").</summary>
    public static string DebtPayMethod(PosText t)
        => t["StoredValueDebtPayMethod", "On credit (debt)"];

    /// <summary>The debt could not be recorded.</summary>
    public static string DebtError(PosText t)
        => t["StoredValueDebtError", "Could not record the debt"];

    /// <summary>No balance remains on the bill for a debt record.</summary>
    public static string DebtNothingDue(PosText t)
        => t["StoredValueDebtNothingDue", "Nothing left to pay on this bill"];

    /// <summary>A valid phone is mandatory for a debt record.</summary>
    public static string DebtPhoneInvalid(PosText t)
        => t["StoredValueDebtPhoneInvalid", "Enter a valid phone number"];

    /// <summary>The cash shift must be open to take payment.</summary>
    public static string ShiftRequired(PosText t)
        => t["StoredValueShiftRequired", "Open a cash shift to take payment"];

    /// <summary>The order is not loaded yet.</summary>
    public static string OrderLoading(PosText t)
        => t["StoredValueOrderLoading", "The order is still loading — try again in a moment"];

    /// <summary>The accounting details of a crossed debt limit ("current + debt > limit").</summary>
    public static string DebtLimitDetail(double balance, double amount, long? limitMinor, string currency)
        => $"{OrderDisplay.FormatPrice(balance, currency)} + {OrderDisplay.FormatPrice(amount, currency)} > {OrderDisplay.FormatPrice((limitMinor ?? 0) / 100d, currency)}";

    /// <summary>The question asked by the <see cref="DebtLimitGate"/>.</summary>
    public static string DebtLimitExceeded(PosText t, DebtLimitGate gate, double balance, double amount, long? limitMinor, string currency)
        => PosText.Fill(gate == DebtLimitGate.Confirm ? t["StoredValueDebtLimitExceededSelf", EnDebtLimitExceededSelf]
            : t["StoredValueDebtLimitExceeded", EnDebtLimitExceeded],
            ("balance", OrderDisplay.FormatPrice(balance, currency)),
            ("amount", OrderDisplay.FormatPrice(amount, currency)),
            ("limit", OrderDisplay.FormatPrice((limitMinor ?? 0) / 100d, currency)));

    /// <summary>Ticket: the part of the bill recorded as debt.</summary>
    public static string DebtApplied(PosText t, double amount, string currency)
        => $"{t["StoredValueDebtApplied", "Recorded as debt"]}: {OrderDisplay.FormatPrice(amount, currency)}";

    // ---- Debt payoff ----

    /// <summary>Why the repayment is invalid (null = ok).</summary>
    public static string? RepayError(PosText t, RepayCheck check) => check switch
    {
        RepayCheck.Empty => t["StoredValueDebtRepayAmountRequired", "Enter the payment amount"],
        RepayCheck.TooMuch => t["StoredValueDebtRepayTooMuch", "More than the outstanding debt"],
        _ => null,
    };

    /// <summary>Repayment received.</summary>
    public static string DebtRepayDone(PosText t, double amount, string currency)
        => $"{t["StoredValueDebtRepayDone", "Debt payment received"]}: {OrderDisplay.FormatPrice(amount, currency)}";

    /// <summary>Receipt line label for a debt repayment.</summary>
    public static string DebtRepayReceiptLine(PosText t)
        => t["StoredValueDebtRepayReceiptLine", "Debt repayment"];

    // ---- Tip after payment ----

    /// <summary>The action button on the success overlay.</summary>
    public static string TipAfterOpen(PosText t)
        => t["TipAfterOpen", "Add tip"];

    /// <summary>The dialog title.</summary>
    public static string TipAfterTitle(PosText t)
        => t["TipAfterTitle", "Tip after payment"];

    /// <summary>A one-line summary of the mechanics, under the title.</summary>
    public static string TipAfterHint(PosText t)
        => t["TipAfterHint", "The guest decided to tip after paying. The tip is added to this bill as a separate payment (not part of revenue, no fiscal receipt); a card tip is charged on the terminal as a separate transaction."];

    /// <summary>The custom-amount preset label.</summary>
    public static string TipAfterCustom(PosText t)
        => t["TipAfterCustom", "Custom amount"];

    /// <summary>How the tip is given.</summary>
    public static string TipAfterMethod(PosText t)
        => t["TipAfterMethod", "How the tip is paid"];

    /// <summary>The confirm button.</summary>
    public static string TipAfterConfirm(PosText t)
        => t["TipAfterConfirm", "Add tip"];

    /// <summary>The receipt line label for the tip.</summary>
    public static string TipAfterLine(PosText t)
        => t["TipAfterLine", "Tip after payment"];

    /// <summary>The control-band indicator while the add-tip mode is on (№ of the open bill).</summary>
    public static string TipAfterBar(PosText t, int orderNumber)
        => $"＋ {TipAfterOpen(t)} · №{orderNumber}";

    /// <summary>The success message after the tip is saved.</summary>
    public static string TipAfterDone(PosText t, double amount, string currency)
        => $"{t["TipAfterDone", "Tip added"]}: {OrderDisplay.FormatPrice(amount, currency)}";

    /// <summary>Why the server refused the tip record (its <c>reason</c> code).</summary>
    public static string TipAfterRefusal(PosText t, string? reason) => reason switch
    {
        null => SaveError(t),
        "other_shift" => t["TipAfterOtherShift", "This bill was closed by another shift — a tip can only be added during the shift that closed it."],
        _ => t["TipAfterNotPaid", "The bill is not paid at the register (or was refunded) — there is nothing to add a tip to."],
    };

    /// <summary>
    /// Converts minor units to a major amount through BillMoney.FromMinor using the currency, so
    /// the minor-unit scale is not assumed to be 100 here. The debt texts, by contrast, divide
    /// limitMinor by 100.
    /// </summary>
    private static string Price(long minor, string currency)
        => OrderDisplay.FormatPrice(BillMoney.FromMinor(minor, currency), currency);
}
