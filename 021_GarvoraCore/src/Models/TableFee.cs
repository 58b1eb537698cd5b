namespace Garvora.Core.Models;

/// <summary>
/// An optional per-table charge (e.g. cover charge, seating fee) added to the cart subtotal.
/// </summary>
/// <param name="Enabled">Whether the fee applies in calculations.</param>
/// <param name="Type"><c>"Fixed"</c> (added as-is) or <c>"Percent"</c> (percentage of subtotal).</param>
/// <param name="Value">Fixed amount in cents or a percentage in the range <c>[0-100]</c>, depending on <paramref name="Type"/>.</param>
/// <param name="LocationId">If supplied, the fee only applies to products assigned to this location.</param>
public sealed record TableFee(bool Enabled, string Type, double Value, string? LocationId = null);
