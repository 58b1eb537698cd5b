namespace Garvora.Business.Staff;

/// <summary>Состояние смены сотрудника.</summary>
public enum ShiftState
{
    /// <summary>
    /// The member order fixes the underlying integer values; new states go at the end.
    /// </summary>
    Planned,
    Active,
    Done,
    Missed,
    Forgotten,
}

/// <summary>Вид ошибки операций с персоналом.</summary>
public enum StaffErrorKind
{
    /// <summary>
    /// Callers pick the message text; Generic covers any other error.
    /// </summary>
    NoNetwork,
    OwnerOnly,
    WeakPassword,
    InvalidEmail,
    EmailAlreadyEmployee,
    EmailRegistered,
    Limit,
    CannotAddSelf,
    NoLogin,
    MailFailed,
    Generic,
}

/// <summary>Фильтр списка персонала.</summary>
public enum StaffFilter
{
    /// <summary>
    /// All is the default value, so a fresh filter shows the whole list.
    /// </summary>
    All,
    OnShift,
    Blocked,
}

/// <summary>Вкладка раздела персонала.</summary>
public enum StaffTab
{
    List,
    Timesheet,
}
