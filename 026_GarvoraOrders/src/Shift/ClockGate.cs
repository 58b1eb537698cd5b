namespace Garvora.Orders.Shift;

/// <summary>
/// Represents location integrity requirement for every location.
/// </summary>
public enum ClockGate { Off, Warn, Strict, Terminal }
