
namespace Garvora.Orders.Shift;


/// <summary>
/// Local terminal identity for a clock event. Optional — clients may omit it.
/// </summary>
/// <param name="Id">The terminal's identifier.</param>
/// <param name="Code">Optional terminal code.</param>
/// <param name="Nonce">Optional single-use challenge.</param>
public sealed record TerminalProof(string Id, string? Code = null, string? Nonce = null);

/// <summary>
/// An order on a check.
/// </summary>
/// <param name="OrderId">The check the sale landed on.</param>
/// <param name="OrderNumber">Its order number, or null when none is set.</param>
/// <param name="TableLabel">Its table label, or null when unmapped.</param>
public sealed record OpenCheckOrder(string OrderId, string? OrderNumber = null, string? TableLabel = null);

/// <summary>
/// The terminal's effective clocking policy.
/// </summary>
/// <param name="ClockGate">The clock-in gate setting as a string.</param>
/// <param name="ClockGateRadiusM">The clock-in fence radius, metres.</param>
/// <param name="LocationId">The device's linked location.</param>
public sealed record ClockPolicy(string ClockGate, double? ClockGateRadiusM, string? LocationId);
