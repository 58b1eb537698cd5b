namespace Garvora.Orders.Logic;
/// <summary>
/// Describes each action on an item row in bill details list (order item cancellation) 
/// </summary>
public enum ItemCancelMode { Undo, Confirm, Forbidden, None }
