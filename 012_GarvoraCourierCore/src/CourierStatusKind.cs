/*
 * Seven status kinds in declaration order; New is zero and the default value.
 */
namespace Garvora.Courier.Core;

public enum CourierStatusKind
{
    New,
    InProgress,
    AwaitingPickup,
    Delivering,
    Delivered,
    Returning,
    Cancelled,
}
