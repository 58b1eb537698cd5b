namespace Garvora.Pos.Money;

/// <summary>
/// The translated printed-COPY label set: the copy title + every money
/// label a host needs to print translated, so the POS can print copies
/// with ZERO translation logic (label in → print).
/// </summary>
public sealed record ReceiptCopyLabels(
    string CopyTitle, string ReceiptNumber, string Order, string Date,
    string Subtotal, string ServiceFee, string Tip, string Discount, string Total,
    string RefundTotal, string Refund, string RefundReason,
    string Payment, string PayCash, string PayCard, string PayOther, string Change,
    string NotFiscal)
{
    /// <summary>Cash-rounding and donation labels; empty skips the line.</summary>
    public string Rounding { get; init; } = "";
    public string Donation { get; init; } = "";
}
