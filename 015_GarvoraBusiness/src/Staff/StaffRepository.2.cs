namespace Garvora.Business.Staff;

/// <summary>State of a staff member's shift.</summary>
public enum ShiftState { Planned, Active, Done, Missed, Forgotten }

/// <summary>Why a staff write didn't land — the screen turns it into a line.</summary>
public enum StaffErrorKind { NoNetwork, OwnerOnly, WeakPassword, InvalidEmail, EmailAlreadyEmployee, EmailRegistered, Limit, CannotAddSelf, NoLogin, MailFailed, Generic }

/// <summary>
/// All is the zero value, so an unset filter is All.
/// </summary>
public enum StaffFilter { All, OnShift, Blocked }
public enum StaffTab { List, Timesheet }
