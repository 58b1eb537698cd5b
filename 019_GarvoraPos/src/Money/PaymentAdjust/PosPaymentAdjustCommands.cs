using Garvora.Pos.Catalog;

namespace Garvora.Pos.Money.PaymentAdjust;

/// <summary>
/// The payment-correction command in the generic catalog: its <see cref="PosCommandRule"/> and the per-probe
/// facts it reads — key <c>"paymentAdjust"</c>, enabled exactly when the open screen is the payment-adjust panel
/// and the feature is on.
/// </summary>
public static class PosPaymentAdjustCommands
{
    /// <summary>
    /// Null for any id but "paymentAdjust", so only this catalog's own command gets the
    /// icon-prefixed title.
    /// </summary>
    public static string? Label(string id, PosPaymentAdjustTexts t) => id == Ids[0] ? "🔄 " + t.Title : null;

    public static string? Hint(string id, PosPaymentAdjustTexts t) => id == Ids[0] ? t.CommandHint : null;

    /// <summary>Every id this catalog owns.</summary>
    public static IReadOnlyList<string> Ids { get; } = ["paymentAdjust"];

    /// <summary>
    /// Offered only while taking and when both facts are present; otherwise the rule yields null.
    /// </summary>
    public static IReadOnlyList<PosCommandRule> Rules { get; } =
    [
        new("paymentAdjust", c => c.Taking && c.Has(Facts.Screen) && c.Has(Facts.On)
            ? new("paymentAdjust", c.HasLocation, 0) : null),
    ];

    /// <summary>Probe-computed facts the rule reads.</summary>
    public static class Facts
    {
        /// <summary>The open screen is the payment-adjust panel; absent everywhere else.</summary>
        public const string Screen = "paymentAdjust.screen";

        /// <summary>The payment-adjust feature is available.</summary>
        public const string On = "paymentAdjust.on";
    }
}
