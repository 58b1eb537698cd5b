namespace Garvora.Pos.Hall;

// Repeat of HallTab in 026_GarvoraOrders/src/Pos/Hall/HallState.cs; left out of the build.

/// <summary>
/// Scheme is zero and so the tab of an unset field.
/// </summary>
public enum HallTab { Scheme, Reservations, Calls }
