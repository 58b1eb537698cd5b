/*
 * Gives voice handling the current order list plus take, pickup and deliver actions, where only
 * delivery is async.
 */
using Garvora.Delivery.Models;

namespace Garvora.Courier.Core;

public interface ICourierVoiceActions
{
    IReadOnlyList<CourierOrder> Orders { get; }

    void TakeOrder(CourierOrder order);

    void MarkPickedUp(CourierOrder order);

    Task DeliverAsync(CourierOrder order);
}
