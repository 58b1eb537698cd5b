namespace Garvora.Pos.Hall;

public enum GuestPlanPublishState { Published, Skipped, Failed }

/// <summary>
/// Scheme is zero and so the tab of an unset field.
/// </summary>
public enum HallTab { Scheme, Reservations, Calls }
