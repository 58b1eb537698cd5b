namespace Garvora.Orders.Hall;

/// <summary>The one status a table card shows on the floor plan; <see cref="FloorStatus.Priority"/> orders them.</summary>
public enum TableFloorStatus { Free, Occupied, Ready, ReservationNow, ReservationSoon, Cleaning, Closed }

/// <summary>The badges a table card carries beside its status.</summary>
public enum TableFloorBadge { Call, Ready, Cleaning, Closed, ReservationNow, ReservationSoon }
