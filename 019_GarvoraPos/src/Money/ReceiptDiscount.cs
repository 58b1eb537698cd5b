using System.Text.Json.Serialization;

namespace Garvora.Pos.Money
{
    /// <summary>
    /// Receipt-level discount detail — populated only when
    /// <see cref="Garvora.Orders.PaymentBlock.Discount"/> is greater than
    /// zero. Duplicates that scalar under <c>amount</c> (mirroring the
    /// wire shape a consumer reads) and carries an optional
    /// <c>percent</c> / <c>kind</c> / <c>label</c> for receipt printing
    /// and discount-attribution reports. Same serializer options as the
    /// rest of the receipt: <i>omit-if-null</i>, camelCase, explicit
    /// property order.
    /// </summary>
    public sealed record ReceiptDiscount
    {
        /// <summary>Discount money amount (plain decimal).</summary>
        [JsonPropertyName("amount")]
        [JsonPropertyOrder(1)]
        public double Amount { get; init; }

        /// <summary>
        /// Discount percentage (1–100) for a percent-style discount;
        /// <c>null</c> for a flat-amount discount.
        /// </summary>
        [JsonPropertyName("percent")]
        [JsonPropertyOrder(2)]
        public double? Percent { get; init; }

        /// <summary>
        /// Discount kind — e.g. <c>"manager"</c> / <c>"promo"</c> /
        /// <c>"ppd"</c> / <c>"senior"</c> / <c>"pwd"</c>. Free-form
        /// string.
        /// </summary>
        [JsonPropertyName("kind")]
        [JsonPropertyOrder(3)]
        public string? Kind { get; init; }

        /// <summary>
        /// Optional operator-typed label — the SC number, manager note,
        /// promo code. Printed under the discount line on the receipt.
        /// </summary>
        [JsonPropertyName("label")]
        [JsonPropertyOrder(4)]
        public string? Label { get; init; }
    }
}
