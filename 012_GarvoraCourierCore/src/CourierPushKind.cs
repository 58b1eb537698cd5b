/*
 * Three push kinds; NewOrder is zero, so an unset CourierPushKind reads as NewOrder.
 */
namespace Garvora.Courier.Core;

public enum CourierPushKind
{
    NewOrder,
    ReadyForPickup,
    Delivery,
}
