/*
 * Holds an immutable courier order with its delivery, payment and assignment fields, and decides
 * what the courier should collect in cash. CodCollectionPlan checks the payment status first. It
 * then refuses to guess whenever a charge id, paid amount, refund or POS partial contradicts an
 * open status. Otherwise it takes the amount from the first source present: AmountDueMinor, then
 * OrderTotal, then Total. Each positive amount goes through CollectIfCodMethod, which allows only
 * a blank or cash-on-delivery method. AmountToCollect reduces the plan to a number, and
 * LifecycleCanon hands the assignment fields to the lifecycle type.
 */
using System.Text.Json.Nodes;

using Garvora.Delivery.Lifecycle;

namespace Garvora.Delivery.Models;

/// <summary>
/// A self-contained courier order: customer delivery fields + live
/// assignment fields, carrier-agnostic.
/// </summary>
public sealed record CourierOrder
{
    public required string OrderId { get; init; }
    public required string LocationId { get; init; }
    public required string Domain { get; init; }
    public int? OrderNumber { get; init; }
    public required string Status { get; init; }
    public string? CreatedAt { get; init; }
    public string? UpdatedAt { get; init; }
    public string? Address { get; init; }
    public double? Lat { get; init; }
    public double? Lng { get; init; }
    /// <summary>
    /// Both coordinates must be present; an order with only one of them counts as having no
    /// coordinates.
    /// </summary>
    public bool HasCoords => Lat is not null && Lng is not null;
    public string? DeliveryNotes { get; init; }
    public string? OrderNotes { get; init; }
    public double Fee { get; init; }
    public double? DistanceKm { get; init; }
    public string? CustomerName { get; init; }
    public string? Phone { get; init; }
    public string? PaymentMethod { get; init; }
    public string? PaymentStatus { get; init; }
    public double Total { get; init; }
    public double Tip { get; init; }
    public string Currency { get; init; } = "GEL";
    public int ItemsCount { get; init; }
    public IReadOnlyList<string> ItemsPreview { get; init; } = Array.Empty<string>();
    public string? CourierSub { get; init; }
    public string? CourierName { get; init; }
    public string? TakenAt { get; init; }
    public string? PickedUpAt { get; init; }
    public string? DeliveredAt { get; init; }
    public string? ScheduledFor { get; init; }
    public double? EtaMinutes { get; init; }
    public string? Timezone { get; init; }
    public JsonNode? OrderTotal { get; init; }
    public long? AmountDueMinor { get; init; }
    public long? PaidAmountMinor { get; init; }
    public string? PaymentChargeId { get; init; }
    public bool PosPartialPayments { get; init; }
    public bool HasRefunds { get; init; }
    public CourierLifecycle.Block? Lifecycle { get; init; }
    public long? OrderRevision { get; init; }

    /// <summary>
    /// Any status other than exactly "delivered" counts as active, including unknown values and
    /// other letter cases.
    /// </summary>
    public bool IsActive => Status != "delivered";

    public CourierLifecycle.Canon LifecycleCanon() =>
        new(
            Status,
            CourierSub,
            CourierName,
            TakenAt,
            PickedUpAt,
            DeliveredAt,
            Lifecycle);

    /// <summary>
    /// The empty string is listed so that a missing or blank PaymentStatus, which is normalized to
    /// "", counts as still open.
    /// </summary>
    private static readonly HashSet<string> CodOpenStatuses =
        new() { "", "unpaid", "failed" };

    /// <summary>
    /// Payment methods are matched after trimming and lowercasing, so " Cash " matches "cash".
    /// </summary>
    private static readonly HashSet<string> CodMethods =
        new() { "cash", "card-on-delivery" };

    /// <summary>
    /// Decide what the courier hands the cashier, never assuming an
    /// order is paid.
    /// </summary>
    public CodCollection CodCollectionPlan()
    {
        string status = PaymentStatus?.Trim().ToLowerInvariant() ?? "";

        if (status == "paid")
        {
            return new CodCollection.Nothing(Paid: true);
        }

        // Any status that is neither paid nor open, such as "refunded", gives AskCashier with a
        // reason like "paymentStatus:refunded".
        if (!CodOpenStatuses.Contains(status))
        {
            return new CodCollection.AskCashier($"paymentStatus:{(status.Length == 0 ? "?" : status)}");
        }

        // A payment record / settled amount contradicts a still-open
        // paymentStatus — refuse to guess.
        if (!string.IsNullOrWhiteSpace(PaymentChargeId))
        {
            return new CodCollection.AskCashier("paymentChargeId");
        }
        // Both null and 0 mean nothing has been paid; any other value, even a negative one, stops
        // the plan.
        if (PaidAmountMinor != null && PaidAmountMinor != 0L) // 0 = "nothing paid"
        {
            return new CodCollection.AskCashier("paidAmountMinor");
        }
        if (HasRefunds)
        {
            return new CodCollection.AskCashier("refunds");
        }
        if (PosPartialPayments)
        {
            return new CodCollection.AskCashier("posPartials");
        }

        // AmountDueMinor takes priority over OrderTotal and Total even when those are set. For
        // example, 1250 gives a collection of 12.5, 0 gives Nothing, and -300 gives the reason
        // "amountDueMinor:-300".
        if (AmountDueMinor != null)
        {
            long minor = AmountDueMinor.Value;
            if (minor > 0)
            {
                return CollectIfCodMethod(minor / 100.0);
            }
            if (minor == 0L)
            {
                return new CodCollection.Nothing(Paid: false);
            }
            return new CodCollection.AskCashier("amountDueMinor:" + minor.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        if (OrderTotal != null)
        {
            // A quoted value such as "12.5", a boolean or a JSON null gives null here, which is
            // reported as not-number.
            double? v = JsonNumber(OrderTotal);
            if (v == null)
            {
                return new CodCollection.AskCashier("orderTotal:not-number");
            }
            if (v > 0)
            {
                return CollectIfCodMethod(v.Value);
            }
            if (v == 0.0)
            {
                return new CodCollection.Nothing(Paid: false);
            }
            // A negative total such as -5 gives the reason "orderTotal:-5.0".
            return new CodCollection.AskCashier($"orderTotal:{KotlinDouble(v.Value)}");
        }

        // Total is the last fallback; a zero or negative value means nothing to collect, and the
        // order is not marked paid.
        if (Total <= 0)
        {
            return new CodCollection.Nothing(Paid: false);
        }
        return CollectIfCodMethod(Total);
    }

    private CodCollection CollectIfCodMethod(double amount)
    {
        string method = PaymentMethod?.Trim().ToLowerInvariant() ?? "";
        // A blank or missing method is treated as cash on delivery, while a method such as "card"
        // gives the reason "paymentMethod:card".
        if (method.Length > 0 && !CodMethods.Contains(method))
        {
            return new CodCollection.AskCashier($"paymentMethod:{method}");
        }
        return new CodCollection.Collect(amount);
    }

    public double AmountToCollect() =>
        CodCollectionPlan() is CodCollection.Collect c ? c.Amount : 0.0;

    /// <summary>
    /// The JSON number node's double, or null (string-quoted/boolean/null).
    /// </summary>
    internal static double? JsonNumber(JsonNode node)
    {
        // Only JSON number values pass; strings, booleans, nulls, objects and arrays all give
        // null.
        if (node is not JsonValue value || value.GetValueKind() != System.Text.Json.JsonValueKind.Number)
        {
            return null;
        }
        if (value.TryGetValue<double>(out double d))
        {
            return d;
        }
        // When the direct conversion fails, the raw JSON number text is parsed with the invariant
        // culture.
        return double.TryParse(
            value.ToJsonString(),
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture,
            out double parsed) ? parsed : null;
    }

    /// <summary>
    /// Kotlin Double.toString of a finite value: "12.5", "12.0",
    /// "1.2345E-05".
    /// </summary>
    internal static string KotlinDouble(double d)
    {
        if (double.IsNaN(d))
        {
            return "NaN";
        }
        // Whole values with magnitude below 10^7 keep one decimal, so 12 becomes "12.0". Other
        // values use the round-trip format, so 12.5 stays "12.5".
        if (Math.Floor(d) == d && Math.Abs(d) < 1e7)
        {
            return d.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
        }
        return d.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
    }
}
