using System;
using System.Collections.Generic;
using Garvora.Orders.Shift;

namespace Garvora.Pos.TimeClock;

/// <summary>
/// One staff member's clock state as the leader dialled it: who worked in
/// which bucket since when, and on whose authority. Produced by the transport
/// opcode; consumed by LeaderStaffDialog. Immutable, self-contained.
/// </summary>
public sealed record ClockRow(
    string Sub, string Name, ClockBucket Bucket, StaffShift Shift,
    DateTimeOffset? Since, DateTimeOffset? BreakSince,
    IReadOnlyList<ClockAction> Actions);

/// <summary>
/// One person standing against the venue — the WORKER side of the clock. Role
/// is the identity record's OWN words — display-only, never a second
/// permission system — and null keeps the menu's clerk default rather than
/// fabricating one.
/// </summary>
public sealed record ClockPerson(string Sub, string Name, string? Role = null);
