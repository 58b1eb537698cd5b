using System;
using System.Collections.Generic;
using System.Linq;
using Garvora.Core.Models;

namespace Garvora.Pos.Money;

/// <summary>An accepted gift card, already applied.</summary>
public sealed record AppliedGiftCard(
    string Last4,
    long AppliedMinor,
    long BalanceMinor);

/// <summary>
/// UI state for gift-card payment. Holds the previewed card; accepted cards
/// are moved into <see cref="Applied"/>.
/// </summary>
public sealed record GiftCardUiState
{
    public bool Busy { get; init; }
    public GiftCardPreview? Preview { get; init; }
    /// <summary>How much to try applying.</summary>
    public double? Suggested { get; init; }
    public string? Error { get; init; }
    /// <summary>Accepted cards, already applied.</summary>
    public IReadOnlyList<AppliedGiftCard> Applied { get; init; } =
        Array.Empty<AppliedGiftCard>();
}

/// <summary>
/// UI state for debt at cash-out: the debt records, the guest directory, the
/// debt limit and whether the current staff may approve debt.
/// </summary>
public sealed record DebtUiState
{
    /// <summary>True until the first debt-ledger and staff-config reads return.</summary>
    public bool Loading { get; init; } = true;
    /// <summary>
    /// These are the debt records shown on screen for the current checkout.
    /// </summary>
    public IReadOnlyList<DebtRecord> Records { get; init; } = Array.Empty<DebtRecord>();
    public IReadOnlyList<DirectoryGuest> Directory { get; init; } =
        Array.Empty<DirectoryGuest>();

    /// <summary>Debt limit (minor). Null = not configured.</summary>
    public long? LimitMinor { get; init; }

    /// <summary>Whether debt may be approved; null = not answered yet.</summary>
    public bool? CanApprove { get; init; }

    public bool Busy { get; init; }
    public string? Error { get; init; }
    /// <summary>
    /// This is the confirmation text shown before approving debt; null means nothing is pending.
    /// </summary>
    public string? Confirm { get; init; }
}

/// <summary>
/// The stored-value encoding for a settle: the method to record, and —
/// when gift card, corporate account or debt is involved — the tender to
/// carry (null for plain tender).
/// </summary>
public sealed record StoredValueSettle(string Method, StoredValueTender? Tender);

/// <summary>
/// Stored-value settlement, shared by BillPay and PaymentCollect.
/// </summary>
public static class StoredValueSettlement
{
    /// <summary>
    /// Method resolution for settle:
    ///  - corporate account covers the full charge → "corporate"; else debt
    ///    present → "debt"; else gift covers all cash → "giftcard";
    ///  - the tender splits the gift, corporate and remaining amounts into
    ///    separate receipt payment lines, each tagged to its own method.
    /// </summary>
    public static StoredValueSettle Settle(
        IReadOnlyList<OrderPartialPayment> partials,
        IReadOnlyList<OrderPartialPayment> localGiftParts,
        global::Garvora.Orders.Bill.PayQuote quote,
        string paymentMethod,
        DebtorRef? debtor,
        string nowIso,
        OrderCorporate? corporate = null,
        string corporateFiscalMode = "prepaid")
    {
        var cur = quote.Currency;
        long giftPaid = GiftCards.PaidMinor(partials);
        long corporateMinor = corporate?.ActiveMinor ?? 0L;
        // When a debtor is given, the whole remaining due becomes debt. Debt then wins the method
        // choice unless the corporate account covers the full charge.
        var debtMinor = debtor == null
            ? 0L
            : global::Garvora.Orders.Bill.BillMoney.ToMinor(quote.Due, cur);
        // With no gift card, debt or corporate amount, the caller's method is kept and no tender
        // is built.
        if (giftPaid <= 0 && debtMinor <= 0 && corporateMinor <= 0)
            return new StoredValueSettle(paymentMethod, null);

        double MajorOf(long m) => global::Garvora.Orders.Bill.BillMoney.FromMinor(m, cur);
        // The fiscal amount is the major value times 100, rounded. For example, 12.345 major gives
        // 1235. When the currency's minor unit is not one hundredth, this can differ from the
        // minor amount.
        long fiscalMinor(long m) => KotlinMath.RoundToLong(MajorOf(m) * 100d);

        // A full gift-card case can include sub-minor rounding from legacy
        // preview math; do not invent a cash-drawer inflow for the remainder.
        string method = CorporateAccounts.CoversFull(
                global::Garvora.Orders.Bill.BillMoney.ToMinor(quote.ChargedTotal, cur), corporateMinor) ? "corporate" :
            debtMinor > 0 ? "debt" :
            giftPaid > 0 && global::Garvora.Orders.Bill.BillMoney.ToMinor(quote.Due, cur) <= 1 ? "giftcard" : paymentMethod;
        var payments = new List<global::Garvora.Orders.Pay.PaymentShare>();
        // Payment lines are added in a fixed order: gift card, corporate, then cash or card, then
        // debt. Each line carries its own method tag.
        if (giftPaid > 0) payments.Add(new("giftcard", MajorOf(giftPaid), null, null));
        if (corporateMinor > 0) payments.Add(new("corporate", MajorOf(corporateMinor), null, null));
        // Cash or card is listed only when no debt is recorded and more than one minor unit is
        // still due. A due of 0 or 1 minor unit is taken as gift-card rounding and gets no line.
        if (debtMinor <= 0 && global::Garvora.Orders.Bill.BillMoney.ToMinor(quote.Due, cur) > 1)
            payments.Add(new(paymentMethod, quote.Due, null, null));
        if (debtMinor > 0) payments.Add(new("debt", MajorOf(debtMinor), null, null));

        // Only gift parts that have an Id are sent. A part with no PaidAt takes nowIso.
        var tender = new StoredValueTender
        {
            GiftCardMinor = giftPaid,
            GiftCardParts = localGiftParts.Where(p => p.Id != null)
                .Select(p => StoredValueWire.GiftCardPartJson(p.Id,
                    KotlinMath.RoundToLong(p.AmountMinor),
                    GiftCards.Last4Of(p),
                    p.PaidAt ?? nowIso)).ToList(),
            DebtMinor = debtMinor,
            Debtor = debtMinor > 0 ? debtor : null,
            Payments = payments,
            CoveredMinor = global::Garvora.Orders.Bill.BillMoney.ToMinor(quote.Paid, cur),
            GiftCardFiscalMinor = fiscalMinor(giftPaid),
            DebtFiscalMinor = fiscalMinor(debtMinor),
            CorporateMinor = corporateMinor,
            CorporateFiscalMinor = fiscalMinor(corporateMinor),
            CorporateFiscalMode = corporate?.Postpaid == true ? "credit" : corporateFiscalMode,
            Corporate = corporateMinor > 0 && corporate != null
                ? CorporateAccounts.OrderPatch(corporate)
                : null
        };
        return new StoredValueSettle(method, tender);
    }
}

/// <summary>A sale outside an order: its receipt (null when none was recorded; <paramref name="ReceiptPending"/> when it
/// waits in the till's journal), its fiscal receipt, the shift its cash was booked on, and the debt ledger it changed.</summary>
public sealed record StandaloneSaleResult(
    Receipt Receipt,
    global::Garvora.Orders.Pay.FiscalOutcome Fiscal,
    CashShiftRecord? Shift,
    IReadOnlyList<DebtRecord> Ledger,
    bool ReceiptPending = false);
