/*
 * Builds an immutable view of a courier order's cash-on-delivery proof step: PodProjection.Of
 * derives the collection plan once, then passes it with the payment state to PodPayment to fill
 * the state key, confirm flag and emitted method.
 */
using Garvora.Delivery.Models;
using Garvora.Delivery.Format;
using Garvora.Delivery.Pod;

namespace Garvora.Courier.Core;

public sealed record CourierPodView
{
    public required CourierOrder Order { get; init; }

    public required CodCollection Plan { get; init; }
    /// <summary>
    /// Set only when the plan is a Collect case, formatted from its amount and the order's
    /// currency; null otherwise.
    /// </summary>
    public string? AmountText { get; init; }

    public required PodPayment.StateKey StateKey { get; init; }

    public bool ShowMethodChoice { get; init; }

    /// <summary>
    /// False whenever busy is true, whatever PodPayment.CanConfirm reports.
    /// </summary>
    public bool CanConfirm { get; init; }

    public string? EmittedMethod { get; init; }

    public bool HasPhoto { get; init; }

    public bool Busy { get; init; }
}

public static class PodProjection
{
    public static CourierPodView Of(
        CourierOrder order, PodPayment.State state, bool hasPhoto, bool busy)
    {
        var plan = order.CodCollectionPlan();
        return new CourierPodView
        {
            Order = order,
            Plan = plan,
            AmountText = plan is CodCollection.Collect c
                ? DeliveryFormat.FormatPrice(c.Amount, order.Currency) : null,
            StateKey = PodPayment.StateKeyOf(order, plan),
            ShowMethodChoice = plan is CodCollection.Collect,
            CanConfirm = !busy && PodPayment.CanConfirm(plan, state),
            EmittedMethod = PodPayment.EmittedMethod(plan, state),
            HasPhoto = hasPhoto,
            Busy = busy
        };
    }
}
