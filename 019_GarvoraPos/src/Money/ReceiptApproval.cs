using System.Text.Json.Serialization;

namespace Garvora.Pos.Money
{
    /// <summary>
    /// The approval sub-object on a <see cref="Receipt"/> — mirrors the
    /// prod <c>Receipt.approval</c> block (<c>bySub</c> / <c>byName</c> /
    /// <c>byRole</c> / <c>kind</c> / <c>detail</c> / <c>at</c> /
    /// <c>ticket</c>) the X.Z report reads as <c>r.approval.bySub</c> to
    /// attribute the shift. The same serializer options the receipt uses
    /// apply here: <i>omit-if-null</i>, camelCase, explicit property
    /// order.
    /// </summary>
    public sealed record ReceiptApproval
    {
        /// <summary>
        /// The PIN-holding operator's auth subject (e.g.
        /// <c>SES-a1b2c3d4</c>). REQUIRED. The key the X.Z report groups
        /// the shift under.
        /// </summary>
        [JsonPropertyName("bySub")]
        [JsonPropertyOrder(1)]
        [JsonRequired]
        public required string BySub { get; init; }

        /// <summary>
        /// Display name of the approving operator — the SAME value the
        /// sale's operator block carries (the PIN-holder IS the operator
        /// that day), so a receipt is self-describing offline.
        /// </summary>
        [JsonPropertyName("byName")]
        [JsonPropertyOrder(2)]
        public string? ByName { get; init; }

        /// <summary>Role of the operator that authorised.</summary>
        [JsonPropertyName("byRole")]
        [JsonPropertyOrder(3)]
        public string? ByRole { get; init; }

        /// <summary>What was approved: <c>VOID</c> / <c>DISCOUNT</c>.</summary>
        [JsonPropertyName("kind")]
        [JsonPropertyOrder(4)]
        public string? Kind { get; init; }

        /// <summary>
        /// Why / what was approved — the void reason text, or
        /// <c>"+5 5%"</c> for a discount.
        /// </summary>
        [JsonPropertyName("detail")]
        [JsonPropertyOrder(5)]
        public string? Detail { get; init; }

        /// <summary>Approval time, UTC ISO-8601.</summary>
        [JsonPropertyName("at")]
        [JsonPropertyOrder(6)]
        public string? At { get; init; }

        /// <summary>
        /// The PIN-ticket provenance, so the back-office can trace the
        /// authorisation without the ticket being a bearer token.
        /// </summary>
        [JsonPropertyName("ticket")]
        [JsonPropertyOrder(7)]
        public string? Ticket { get; init; }

        /// <summary>How the approval arrived (<c>remote</c> from another device); null at this till.</summary>
        [JsonPropertyName("via")]
        [JsonPropertyOrder(8)]
        public string? Via { get; init; }

        /// <summary>The remote approval request it answers.</summary>
        [JsonPropertyName("requestId")]
        [JsonPropertyOrder(9)]
        public string? RequestId { get; init; }

        /// <summary>
        /// Renders the approval for logs / receipt UI with the ticket
        /// masked via <c>PinOperator.MaskTicket</c>.
        /// </summary>
        public override string ToString() =>
            $"ReceiptApproval(bySub={BySub}, byName={ByName}, byRole={ByRole}, kind={Kind}, detail={Detail}, at={At}, " +
            $"ticket={PinOperator.MaskTicket(Ticket)})";
    }
}
