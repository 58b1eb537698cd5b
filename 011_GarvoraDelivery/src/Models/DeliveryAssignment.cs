namespace Garvora.Delivery.Models;

public static class DeliveryAssignment
{
    /// <summary>
    /// An order belongs to me iff I am its open assignee. A null or
    /// blank id matches no order.
    /// </summary>
    public static bool IsMyDelivery(CourierOrder order, string? mySub)
    {
        // Only an order in "delivering" status counts; taken-but-not-yet-delivering or delivered
        // orders never match.
        if (order.Status != "delivering")
        {
            return false;
        }
        if (string.IsNullOrWhiteSpace(mySub))
        {
            return false;
        }
        // The stored sub is trimmed but mySub is not, so a caller passing padded input never
        // matches.
        return (order.CourierSub?.Trim() ?? "") == mySub;
    }
}
