using System;
using System.Collections.Generic;

namespace Garvora.Orders.Shift;

/// <summary>
/// What the card pages should draw right now, as one immutable value.
///
/// <para>Loading is not a status: <see cref="ShiftStatus.NotStarted"/> is already in
/// place before the first load, so <see cref="Loaded"/> is what tells the two apart.</para>
///
/// <para><see cref="ActiveProof"/> lapses two minutes after <see cref="TerminalProofAt"/>
/// on its own, so a proof left in this record is not shown later on.</para>
/// </summary>
public sealed record MyShiftUi
{
    /// <summary>
    /// Loading and LoadFailed are separate flags, and nothing here stops both from being true at
    /// once.
    /// </summary>
    public bool Loaded { get; init; }
    public bool Loading { get; init; }
    public bool LoadFailed { get; init; }
    /// <summary>
    /// NotStarted is set before any load, so check Loaded before trusting it.
    /// </summary>
    public ShiftStatus Status { get; init; } = new ShiftStatus.NotStarted();
    public IReadOnlyList<StaffShift> PlannedToday { get; init; } = [];
    public ClockGate Gate { get; init; } = ClockGate.Warn;
    public double? RadiusM { get; init; }
    public TimeZoneInfo Zone { get; init; } = TimeZoneInfo.Local;
    public string Today { get; init; } = "";
    public ClockAction? Busy { get; init; }
    public ClockError? Error { get; init; }
    public ClockAction? LastAttempt { get; init; }
    public ClockAction? Done { get; init; }
    public TerminalProof? TerminalProof { get; init; }
    /// <summary>
    /// Milliseconds on the same clock as the nowMs given to ActiveProof; it has meaning only while
    /// TerminalProof is set.
    /// </summary>
    public long TerminalProofAt { get; init; }
    public ClockAction? GeoAsk { get; init; }
    public ShiftTotals Totals { get; init; } =
        new(0, 0, 0, 0, 0, 0, false);
    public string Currency { get; init; } = "GEL";
    public bool Reminder { get; init; }
    public bool IsOwner { get; init; }

    /// <summary>
    /// The proof counts only while nowMs - TerminalProofAt is under 120,000 ms: recorded at
    /// 1,000,000 it is returned at 1,119,999 and null from 1,120,000 on. A stale proof needs no
    /// clearing.
    /// </summary>
    public TerminalProof? ActiveProof(long nowMs) =>
        TerminalProof is { } p && nowMs - TerminalProofAt < 120_000 ? p : null;
}
