using System.Text.Json.Serialization;

namespace Garvora.Pos.Money
{
    /// <summary>
    /// Who rang the sale and who authorised it — both nested ON the
    /// receipt instead of riding alongside it. Mirrors the prod
    /// <c>Receipt.operator</c> / <c>Receipt.approval</c> sub-objects the
    /// ZREPORT X.Z report reads as <c>r.operator</c> /
    /// <c>r.approval.bySub</c> to attribute the shift.
    /// </summary>
    public sealed record ReceiptAudit
    {
        /// <summary>
        /// Who rang the sale — the cashier a <i>supervisor</i> signed into
        /// the terminal, nested ON the receipt (mirrors prod
        /// <c>Receipt.operator</c>: <c>{ sub, name, role }</c>). Kept
        /// separate from <see cref="Approval"/> because a supervisor can
        /// both punch a sale AND authorise a void.
        /// </summary>
        [JsonPropertyName("operator")]
        [JsonPropertyOrder(1)]
        public ReceiptOperator? Operator { get; init; }

        /// <summary>Who authorised it on a SUPERVISOR void / discount.</summary>
        [JsonPropertyName("approval")]
        [JsonPropertyOrder(2)]
        public ReceiptApproval? Approval { get; init; }

        /// <summary>Who the receipt's tip goes to.</summary>
        [JsonPropertyName("tipBeneficiary")]
        [JsonPropertyOrder(3)]
        public ReceiptOperator? TipBeneficiary { get; init; }
    }
}
