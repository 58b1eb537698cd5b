namespace Garvora.Business.Orders;

// Решение по «следующему действию» для заказа агрегатора (вычисляемое бизнес‑правило).
public sealed record AggregatorPlan(
    bool ConfirmPreorder = false,
    bool Decide = false,
    bool Ready = false,
    bool Delivered = false,
    bool AwaitingCourier = false)
{
    /// <summary>
    /// AwaitingCourier is left out, so a plan that only awaits a courier reports no actions.
    /// </summary>
    public bool HasActions => ConfirmPreorder || Decide || Ready || Delivered;
}
