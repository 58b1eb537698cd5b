namespace Garvora.Orders.Shift;

/// <summary>
/// Enumerates clock actions.
/// </summary>
public enum ClockAction { In, Out, BreakStart, BreakEnd }
