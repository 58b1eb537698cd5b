namespace Garvora.Pos.Money.Comp;

/// <summary>Why a staff-meal toggle is refused (<see cref="PosStaffMeal.Block"/>).</summary>
public enum StaffMealBlock { None, Delivery, Paid }

/// <summary>The client-side input problem of a staff/guest meal (<see cref="PosStaffMeal.Problem"/>).</summary>
public enum StaffMealProblem { None, PickStaff, NoteRequired }
