namespace Garvora.Courier.Core;

/// <summary>
/// The immutable identity of the order the courier opened: order id, the courier's
/// sub claim and when the order was taken.
/// </summary>
public sealed record OpenedAssignment(string OrderId, string Sub, string TakenAt);
