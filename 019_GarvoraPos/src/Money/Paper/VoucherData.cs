using System.Collections.Generic;

namespace Garvora.Pos.Money.Paper;

/// <summary>Product coupon block printed on the voucher. Null when there is no coupon.</summary>
/// <param name="Code">The coupon code.</param>
/// <param name="Title">The coupon title.</param>
/// <param name="CodeLabel">The code label.</param>
/// <param name="AmountLabel">The amount label.</param>
/// <param name="Amount">The amount.</param>
/// <param name="ExpiresLabel">The expiry label.</param>
/// <param name="ExpiresAt">The expiry text.</param>
/// <param name="Hint">The hint text.</param>
public sealed record VoucherCoupon(
    string Code,
    string Title,
    string CodeLabel,
    string AmountLabel,
    double Amount,
    string? ExpiresLabel = null,
    string? ExpiresAt = null,
    string? Hint = null);

/// <summary>Text labels printed on the voucher.</summary>
public sealed record VoucherLabels(
    string ReceiptNumber, string Order, string Date, string Subtotal,
    string Total, string Payment, string PayCash, string PayCard,
    string PayOther, string PayGiftCard, string Change, string Thanks);

/// <summary>Data model of the voucher paper printed after a sale.</summary>
/// <param name="LocationName">The name of the location where the printout is done.</param>
/// <param name="Currency">The currency title used on the printout.</param>
/// <param name="Number">The sale (bill) number.</param>
/// <param name="Items">The order items (rows) printed on the voucher.</param>
/// <param name="Subtotal">The pre-discount subtotal of the order.</param>
/// <param name="Total">The final total charged.</param>
/// <param name="PayMethod">The payment method (data value; labelled through <see cref="Labels"/>).</param>
/// <param name="Coupon">The coupon block, or <see langword="null"/> when no coupon.</param>
/// <param name="Labels">The voucher labels.</param>
public sealed record VoucherData(
    string LocationName,
    string Currency,
    string Number,
    IReadOnlyList<VoucherItem> Items,
    double Subtotal,
    double Total,
    string PayMethod,
    VoucherCoupon? Coupon,
    VoucherLabels Labels)
{
    /// <summary>The order / table-number line (null when not set).</summary>
    public string? OrderNumber { get; init; }

    /// <summary>The pre-formatted date/time line (null when not set).</summary>
    public string? DateText { get; init; }

    /// <summary>The change given back after payment (0 when none).</summary>
    public double Change { get; init; }

    /// <summary>Free-form text lines printed under the location name - contacts, address, etc.</summary>
    public IReadOnlyList<string> HeaderLines { get; init; } = [];

    /// <summary>Free-form text lines printed at the end of the voucher.</summary>
    public IReadOnlyList<string> FooterLines { get; init; } = [];

    /// <summary>Optional logo printed at the top (null when not set).</summary>
    public string? Logo { get; init; }

    /// <summary>When true the grand total is printed large.</summary>
    public bool BigTotal { get; init; }
}
