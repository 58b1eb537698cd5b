namespace Garvora.Orders.Logic;

/// <summary>
/// Reason a bill cannot be transferred to a table.
/// </summary>
public enum TransferBlockReason
{ Terminal, Paid, Aggregator, NoTable, SameTable, DifferentLocation }
