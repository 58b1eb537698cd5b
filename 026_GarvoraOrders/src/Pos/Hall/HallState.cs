namespace Garvora.Pos.Hall;

/// <summary>
/// The dining hall's tiny render-state enums.
/// </summary>
public enum HallTab { Scheme, Reservations, Calls }

/// <summary>Persisted lifecycle state of a hall table during housekeeping.</summary>
public enum TableHousekeeping { Cleaning, Closed }

/// <summary>
/// Render state of a mark-table sheet: what the table shows now, including the
/// optimistic apply before its write lands.
/// </summary>
public enum TableMarkStatus { Cleaning, Closed, Free }
