using System;
using System.Collections.Generic;

using Garvora.Orders.Shift;

namespace Garvora.Pos.TimeClock;

/// <summary>
/// Display state for the time-clock page. It holds the route the screen was
/// opened for, whether the roster is loading, whether the last load failed,
/// the connection flag, the roster rows, and the business "today" and zone the
/// rows were computed for. It also holds the row whose PIN entry is open with
/// the action being PIN-confirmed, and the pressed row's id while its
/// round-trip is in flight (null when idle). Last come the failed outcome's
/// error with the staffer's name beside it, and the done state: who was last
/// clocked, for what, and the new shift's review status ("pending" or
/// "noted", else null).
/// </summary>
public sealed record TimeClockUi
{
    /// <summary>
    /// Non-null defaults let a fresh state, including the one OpenAsync builds, render before the
    /// first refresh sets Rows, Today and Zone.
    /// </summary>
    public TimeClockUi()
    {
        Rows = [];
        Today = "";
        Zone = TimeZoneInfo.Local;
    }

    public PosClockRoute Route { get; init; }

    public bool Loading { get; init; }

    public bool LoadFailed { get; init; }

    public bool Offline { get; init; }

    public IReadOnlyList<ClockRow> Rows { get; init; }

    public string Today { get; init; }

    public TimeZoneInfo Zone { get; init; }

    public ClockRow? PinFor { get; init; }

    public ClockAction? PinAction { get; init; }

    /// <summary>
    /// Holds the pressed row's Sub. TapAsync, SubmitPinAsync and ConfirmOutAsync all return early
    /// while it is set.
    /// </summary>
    public string? BusySub { get; init; }

    public ClockError? Error { get; init; }

    public string? ErrorName { get; init; }

    public (string Name, ClockAction Action)? Done { get; init; }

    /// <summary>
    /// Only set after a successful clock-in. Any status other than "pending" or "noted" is stored
    /// as null.
    /// </summary>
    public string? DoneReview { get; init; }
}
