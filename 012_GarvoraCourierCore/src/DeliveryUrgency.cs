/*
 * Urgency rises OnTime, Risk, Late, so numeric comparison follows that order.
 */
namespace Garvora.Courier.Core;

public enum DeliveryUrgency
{
    OnTime,
    Risk,
    Late,
}
