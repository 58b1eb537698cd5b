namespace Garvora.Orders.Logic;

/// <summary> Order kind selector on the <b>New Bill</b> page. </summary>
public enum OpenBillKind { DineIn, Takeout, Delivery, Online }
