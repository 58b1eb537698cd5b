/*
 * Confirmable actions are modelled as records that each build a Key from the order id plus a fixed
 * suffix for their kind. Only item targets add the line id, so keys match whenever kind, order and
 * line match.
 */
namespace Garvora.Orders.Confirm;

/// <summary>
/// Onay gerektiren bir eylemin hedefi. Her hedef, siparişe ve eylem türüne göre
/// bir anahtar (Key) verir.
/// </summary>
public abstract record ConfirmTarget(string OrderId)
{
    public sealed record OrderStatus(string OrderId, string Before, string Target)
        : ConfirmTarget(OrderId)
    {
        public override string Key => OrderId + ":status";
    }

    public sealed record ItemStatus(string OrderId, string LineId, string Before, string Target)
        : ConfirmTarget(OrderId)
    {
        /// <summary>
        /// For order "A1" and line "7", the key is "A1:item:7".
        /// </summary>
        public override string Key => OrderId + ":item:" + LineId;
    }

    public sealed record WaiterCallDismiss(string OrderId, string BeforeTimestamp)
        : ConfirmTarget(OrderId)
    {
        public override string Key => OrderId + ":waiterCall";
    }

    public sealed record TableTransfer(
        string OrderId, string BeforeQrCode, string TargetQrCode, string Message)
        : ConfirmTarget(OrderId)
    {
        public override string Key => OrderId + ":table";
    }

    /// <summary>
    /// Before and target values are left out of every key, so two different status changes on one
    /// order share a key.
    /// </summary>
    public abstract string Key { get; }
}
