namespace Garvora.Orders.RuSale;

/// The parts of an order that tell whether it is taken away.
public sealed record RemoteSaleOrder(
    string? OrderType = null,
    string? CallId = null,
    string? Source = null,
    string? Channel = null,
    string? ScheduledFor = null);
