using System;

namespace Garvora.Business.Enrollments;

/// <summary>
/// One in-person session — a class instance or a school event — as the reservation
/// screen needs it.
/// </summary>
/// <param name="Id">The session item's id — what a reservation points at.</param>
/// <param name="Name">The session's own name (a class instance, or an event).</param>
/// <param name="Start">The session's start, carrying its own UTC offset.</param>
/// <param name="DurationMinutes">How long the session runs; <c>0</c> when it has no end.</param>
/// <param name="InstructorId">The instructor who runs it, or <c>null</c> when none is named.</param>
/// <param name="ServiceItemId">The service program the session belongs to, or
/// <c>null</c> for anything not tied to one.</param>
/// <param name="School">Whether this is a school event rather than a class instance.</param>
/// <param name="Cancelled">Whether the session has been called off.</param>
/// <param name="Capacity">How many people the session holds.</param>
/// <param name="Reserved">How many of those places are taken right now.</param>
/// <param name="Day">The calendar day the session runs on, in its own offset.</param>
public sealed record ClassSession(
    string Id,
    string Name,
    DateTimeOffset Start,
    int DurationMinutes,
    string? InstructorId,
    string? ServiceItemId,
    bool School,
    bool Cancelled,
    int Capacity,
    int Reserved,
    DateOnly Day)
{
    /// <summary>The moment the session ends.</summary>
    public DateTimeOffset End => Start.AddMinutes(DurationMinutes);
}
