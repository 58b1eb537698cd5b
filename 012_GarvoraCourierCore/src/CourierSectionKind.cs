/*
 * Four section kinds; MyActive is zero, so an unset value reads as MyActive.
 */
namespace Garvora.Courier.Core;

public enum CourierSectionKind
{
    MyActive,
    Ready,
    Preparing,
    DeliveredToday,
}
