/*
 * Two enums to classify attention items: by owner, and by event kind.
 */
namespace Garvora.Orders.Attention;

public enum Ownership { Mine, Unassigned, Others }
public enum AttentionKind { NewOrder, WaiterCall, ItemReady, OrderReady, OtherUpdate }
