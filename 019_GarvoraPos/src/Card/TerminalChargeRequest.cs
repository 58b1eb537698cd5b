namespace Garvora.Pos.Card;

using System.Text.Json.Nodes;

/// <summary>
/// A charge the host asks the terminal to take. Expressed in <b>minor
/// units</b> (pence for GBP) so an amount never drifts through a float,
/// and so the reader's display can be grouped by currency exponent rather
/// than assumed decimal.
/// </summary>
/// <param name="OpId">
/// A host-minted operation id. It is the <c>opId</c> the terminal echoes
/// inside the signed cancel token, so an abort aimed at *this*
/// charge can never land on the one that follows it — and it is the
/// Operator Service <c>transactionId</c>.
/// </param>
/// <param name="AmountMinor">
/// Integer minor units, strictly positive. The lifecycle machine refuses a
/// non-positive amount at close time, but a refund is a negative amount on
/// the wire, not a negative charge here.
/// </param>
/// <param name="Currency">ISO 4217 name, e.g. <c>"GBP"</c>.</param>
/// <param name="ReferenceId">A correlation id for host-side reconciliation.</param>
/// <param name="DeviceId">
/// Optional. The Terminal SDK derives it from the token, so most builds
/// leave this empty — it is here for the build that does not.
/// </param>
/// <param name="Tip">
/// The tip posture. Defaults to <see cref="ReaderTipRequest.VendorDefault"/>
/// — no <c>tipping</c> block, so the vendor's own setting decides, and
/// an offline charge taps through with no tip screen.
/// </param>
public sealed record TerminalChargeRequest(
    string OpId,
    long AmountMinor,
    string Currency,
    string? ReferenceId = null,
    string? DeviceId = null,
    ReaderTipRequest? Tip = null)
{
    /// <summary>
    /// This property replaces the positional Tip, so a null argument becomes VendorDefault and
    /// ToJson can read Tip without a null check.
    /// </summary>
    public ReaderTipRequest Tip { get; init; } = Tip ?? ReaderTipRequest.VendorDefault;

    /// <summary>
    /// The <c>charge</c> body the Terminal SDK consumes. Keys are camelCase
    /// to match the vendor gateway's own payload, so a host that forwards
    /// rather than transcodes can do so verbatim.
    /// </summary>
    public JsonObject ToJson()
    {
        // AmountMinor goes out as a JSON integer, so 1250 means 12.50 in GBP, with no decimal
        // point involved.
        var body = new JsonObject
        {
            ["opId"] = OpId,
            ["amountMinor"] = AmountMinor,
            ["currency"] = Currency,
        };
        // Blank reference and device ids are left out of the body rather than sent as empty
        // strings.
        if (!string.IsNullOrWhiteSpace(ReferenceId))
        {
            body["referenceId"] = ReferenceId;
        }
        if (!string.IsNullOrWhiteSpace(DeviceId))
        {
            body["deviceId"] = DeviceId;
        }
        // NoTipping takes precedence: when it is set, any Tipping block is ignored and only the
        // noTipping flag is written, so the body never carries both.
        if (Tip.NoTipping)
        {
            body["noTipping"] = true;
        }
        else if (Tip.Tipping is { } tipping)
        {
            body["tipping"] = tipping.ToJson();
        }
        return body;
    }
}
