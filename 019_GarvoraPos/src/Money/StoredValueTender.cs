using System.Text.Json.Nodes;
using Garvora.Orders.Pay;

namespace Garvora.Pos.Money;

/// <summary>Immutable payment split of a sale: gift card, debt, corporate, advance,
/// online and partner-payment legs, with optional fiscal amounts per leg.</summary>
public sealed record StoredValueTender
{
    /// <summary>
    /// Null means not set explicitly, so the fiscal getter returns the operational leg, while an
    /// explicit 0 is kept. With GiftCardMinor 500 and nothing set, GiftCardFiscalMinor is 500;
    /// after setting it to 0 it is 0.
    /// </summary>
    private long? _giftCardFiscalMinor;
    private long? _debtFiscalMinor;
    private long? _corporateFiscalMinor;
    private long? _advanceFiscalMinor;
    private long? _onlineFiscalMinor;

    public StoredValueTender() { }

    public long GiftCardMinor { get; init; }
    /// <summary>Several prepaid cards/memberships can fund one sale. Each element is
    /// one <c>{instrumentId,amountMinor}</c> wire line. Empty means no card leg, or
    /// the single <see cref="GiftCardMinor"/> field above.</summary>
    public IReadOnlyList<JsonObject> GiftCardParts { get; init; } = Array.Empty<JsonObject>();
    public long DebtMinor { get; init; }
    public DebtorRef? Debtor { get; init; }

    /// <summary>Partner-processor payments identified at the register.</summary>
    public IReadOnlyList<PaymentShare> Payments { get; init; } = Array.Empty<PaymentShare>();

    /// <summary>
    /// IsEmpty does not check this, nor CashFiscalMinor, Debtor, Corporate, the mode strings or the
    /// offset ids.
    /// </summary>
    public long CoveredMinor { get; init; }

    /// <summary>Fiscal amounts fall back to their operational leg unless set explicitly.</summary>
    public long GiftCardFiscalMinor { get => _giftCardFiscalMinor ?? GiftCardMinor; init => _giftCardFiscalMinor = value; }
    public long DebtFiscalMinor { get => _debtFiscalMinor ?? DebtMinor; init => _debtFiscalMinor = value; }
    /// <summary>
    /// IsEmpty tests for null, so an empty list still makes the tender non-empty.
    /// </summary>
    public IReadOnlyList<PaymentShare>? OrderPayments { get; init; }

    public long CorporateMinor { get; init; }
    public long CorporateFiscalMinor { get => _corporateFiscalMinor ?? CorporateMinor; init => _corporateFiscalMinor = value; }
    public string CorporateFiscalMode { get; init; } = "prepaid";
    public JsonObject? Corporate { get; init; }
    /// <summary>
    /// Has no fallback to another leg and stays 0 unless set.
    /// </summary>
    public long CashFiscalMinor { get; init; }
    public long AdvanceMinor { get; init; }
    public long AdvanceFiscalMinor { get => _advanceFiscalMinor ?? AdvanceMinor; init => _advanceFiscalMinor = value; }
    public long OnlineMinor { get; init; }
    public long OnlineFiscalMinor { get => _onlineFiscalMinor ?? OnlineMinor; init => _onlineFiscalMinor = value; }
    public string? MoneyMode { get; init; }
    public PosCustomTenderRef? CustomTender { get; init; }
    /// <summary>Optional foreign-currency cash line (<see cref="ForeignCashLine"/>).</summary>
    public ForeignCashLine? Fx { get; init; }
    /// <summary>Optional donation line (<see cref="DonationLine"/>).</summary>
    public DonationLine? Donation { get; init; }

    /// <summary>
    /// Any nonzero value, positive or negative, makes IsEmpty false, while leg amounts of zero or
    /// below count as absent.
    /// </summary>
    public double CashRounding { get; init; }

    public IReadOnlyList<string> AdvanceOffsetIds { get; init; } = Array.Empty<string>();

    public JsonObject? PosPaymentExtra { get; init; }

    /// <summary>True when no tender leg is set at all.</summary>
    public bool IsEmpty => GiftCardMinor <= 0 && DebtMinor <= 0 && CorporateMinor <= 0
        && AdvanceMinor <= 0 && OnlineMinor <= 0 && GiftCardParts.Count == 0
        && Payments.Count == 0 && OrderPayments is null && CustomTender is null
        && Fx is null && Donation is null && CashRounding == 0;
}
