namespace Garvora.Pos.Money;

/// <summary>The shift history screen's period filter.</summary>
public enum ShiftHistoryPeriod {
    /// <summary>
    /// Recent is a filter of its own, apart from the dated ranges.
    /// </summary>
    Recent,
    Today,
    Yesterday,
    Week,
    LastWeek,
    Month,
}

/// <summary>Messages of the POS staff credentials screen.</summary>
public enum StaffCredentialsMsg {
    /// <summary>
    /// Failures, refusals and the saved or cleared confirmations share this one message set.
    /// </summary>
    PinNotFound,
    BadgeNotFound,
    NoManageRights,
    Network,
    LoadFailed,
    PinTaken,
    PinInvalid,
    BadgeTaken,
    BadgeInvalid,
    BadgeUnavailable,
    NoRights,
    OutOfScope,
    Generic,
    /// <summary>
    /// PinSaved, BadgeSaved and BadgeCleared confirm success; every value before them reports a
    /// failure.
    /// </summary>
    PinSaved,
    BadgeSaved,
    BadgeCleared,
}

/// <summary>Why a shift could not be recorded, decided where the row is written.</summary>
public enum ShiftChangeFailure {
    /// <summary>The two ends name the same staff - nothing to record.</summary>
    Same,

    /// <summary>
    /// Decided where the row is written.
    /// </summary>
    Started,

    /// <summary>
    /// Decided where the row is written.
    /// </summary>
    Locked,

    /// <summary>This exact change was already recorded.</summary>
    Duplicate,

    /// <summary>Someone else signed the row; its dates stay theirs.</summary>
    NotYours,

    /// <summary>No row with that id exists here.</summary>
    NotFound,

    /// <summary>A value is missing or not a time.</summary>
    InvalidTime,

    /// <summary>The signed-in context lost rights to edit shifts.</summary>
    Forbidden,

    /// <summary>Anything else; nothing was presented as recorded.</summary>
    Generic,
}
