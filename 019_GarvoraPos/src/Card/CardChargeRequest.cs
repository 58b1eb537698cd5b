using Garvora.Orders;

namespace Garvora.Pos.Card;

/// <summary>Inputs for one card charge attempt.</summary>
/// <param name="ReaderTip">Reader-display tile eligibility. Non-US currency selects the vendor suggestion engine; explicit mode is `vendor` or `custom`. Defaults to <see cref="ReaderTipRequest.VendorDefault"/>.</param>
public sealed record CardChargeRequest(
    string LocationId,
    string OrderId,
    string OrderNumber,
    long AmountMinor,
    string Currency,
    string TerminalName,
    string Vendor,
    string DeviceId = "",
    ReaderTipRequest? ReaderTip = null)
{
    /// <summary>
    /// Re-declared so a null argument becomes VendorDefault; the property is never null after
    /// construction, so callers need no null check.
    /// </summary>
    public ReaderTipRequest ReaderTip { get; init; } = ReaderTip ?? ReaderTipRequest.VendorDefault;
}
