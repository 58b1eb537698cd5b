namespace Garvora.Tsd.Receiving;

/// <summary>
/// One order's outcome when closing a PO.
/// </summary>
/// <param name="OrderId">Order Id.</param>
/// <param name="No">The order number shown on the tile.</param>
/// <param name="Status">The new status.</param>
public sealed record PoOrderOutcome(string OrderId, string No, string Status);
