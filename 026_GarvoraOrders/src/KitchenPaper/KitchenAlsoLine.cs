namespace Garvora.Orders.KitchenPaper;

/// <summary>
/// An item the kitchen did not just receive but is working on - still firing. Shown as small context
/// so the cook sees what else the order holds. Names and quantities only: prices, seats and who
/// ordered it belong to the guest's bill, not the kitchen.
/// </summary>
/// <param name="Name">What to cook.</param>
/// <param name="Qty">How many.</param>
/// <param name="Station">Which station gets it, when several handle this order. Optional.</param>
public sealed record KitchenAlsoLine(string Name, double Qty, string? Station = null);
