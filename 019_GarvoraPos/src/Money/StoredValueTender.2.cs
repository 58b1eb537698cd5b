using Garvora.Orders.Pay;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Money;

/// <summary>Stored-value portion of POS tender: gift/certificate amount plus account debt.</summary>
public sealed record StoredValueTender
{
    public long GiftCardMinor { get; init; }
    public IReadOnlyList<JsonObject> GiftCardParts { get; init; } = [];
    public long DebtMinor { get; init; }
    public DebtorRef? Debtor { get; init; }
    public IReadOnlyList<PaymentShare> Payments { get; init; } = [];

    /// <summary>Total tender over the order: stored value + cash/card lines.</summary>
    public long CoveredMinor { get; init; }
    /// <summary>
    /// Null means no separate fiscal amount was set, so the getter falls back to GiftCardMinor; an
    /// explicit 0 still overrides it.
    /// </summary>
    private long? _giftCardFiscalMinor;
    public long GiftCardFiscalMinor
    {
        get => _giftCardFiscalMinor ?? GiftCardMinor;
        init => _giftCardFiscalMinor = value;
    }
    /// <summary>
    /// Same fallback rule as the gift-card fiscal amount: unset reads as DebtMinor.
    /// </summary>
    private long? _debtFiscalMinor;
    public long DebtFiscalMinor
    {
        get => _debtFiscalMinor ?? DebtMinor;
        init => _debtFiscalMinor = value;
    }
    /// <summary>Original monetary lines of the order payment.</summary>
    public IReadOnlyList<PaymentShare>? OrderPayments { get; init; }

    /// <summary>«Корпоративный заказ»: part of the sale covered by a company.
    /// <see cref="CorporateFiscalMode"/> decides how the fiscal receipt records it: <c>prepaid</c> =
    /// prepaid certificate like a gift certificate; <c>credit</c> = account on file; <c>exclude</c> =
    /// the fiscal receipt may be skipped.</summary>
    public long CorporateMinor { get; init; }
    /// <summary>
    /// Unset reads as CorporateMinor; set it when the fiscal receipt must record a different
    /// corporate amount.
    /// </summary>
    private long? _corporateFiscalMinor;
    public long CorporateFiscalMinor
    {
        get => _corporateFiscalMinor ?? CorporateMinor;
        init => _corporateFiscalMinor = value;
    }
    /// <summary>
    /// Only "credit" and "exclude" change fiscal handling; any other value is treated as prepaid.
    /// </summary>
    public string CorporateFiscalMode { get; init; } = "prepaid";
    public JsonObject? Corporate { get; init; }

    /// <summary>
    /// A non-null OrderPayments alone keeps the tender non-empty, even when every amount is zero.
    /// </summary>
    public bool IsEmpty =>
        GiftCardMinor <= 0
        && DebtMinor <= 0
        && CorporateMinor <= 0
        && GiftCardParts.Count == 0
        && Payments.Count == 0
        && OrderPayments is null;
}
