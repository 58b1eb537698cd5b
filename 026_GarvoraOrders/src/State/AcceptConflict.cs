namespace Garvora.Orders.State;

using Garvora.Orders.Logic;

// Another person's acceptance that won over this one: the order and who accepted it.
public sealed record AcceptConflict(string OrderId, int OrderNumber, AcceptedBy AcceptedBy);
