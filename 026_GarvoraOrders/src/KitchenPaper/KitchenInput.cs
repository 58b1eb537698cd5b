namespace Garvora.Orders.KitchenPaper;

/// <summary>
/// One rendered row of an order (a label/value pair). Keeps the domain logic out of the
/// rendering code: a feature pre-renders its domain types into these.
/// </summary>
public sealed record KitchenInput(string Label, string Value);
