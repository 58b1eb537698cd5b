using System;
using System.Collections.Generic;
namespace Garvora.Business.Enrollments;

/// <summary>A class's seat state changed.</summary>
public sealed record ClassSeatNotice(
    string Title,
    string Body,
    string CollapseKey,
    string DedupKey,
    IReadOnlyDictionary<string, string> LaunchData,
    EnrollmentTarget Target);

/// <summary>Vocabulary for the class-seat channel.</summary>
public static class ClassSeatPush
{
    /// <summary>LaunchData the native tap path needs — nothing else is rendered or stored.</summary>
    private static readonly string[] LaunchKeys =
        { "type", "pushType", "sessionId", "seatId", "locationId", "eventId" };

    /// <summary>
    /// Same test Present uses, so a match always yields a notice.
    /// </summary>
    public static bool Matches(IReadOnlyDictionary<string, string> d) =>
        ClassEnrollments.Target(d) is not null;

    public static ClassSeatNotice? Present(
        IReadOnlyDictionary<string, string> d, string fallbackTitle)
    {
        if (ClassEnrollments.Target(d) is not { } t)
            return null;
        // An empty or whitespace-only title falls back.
        var title = d.GetValueOrDefault("title") is { Length: > 0 } tt && !string.IsNullOrWhiteSpace(tt)
            ? tt
            : fallbackTitle;
        var body = d.GetValueOrDefault("body")?.Trim() ?? "";

        // LaunchData only what the native tap path needs — NOT the raw envelope.
        var launch = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var k in LaunchKeys)
        {
            var v = d.GetValueOrDefault(k);
            // Empty values are left out of the launch data.
            if (v is { Length: > 0 })
                launch[k] = v;
        }
        // A sender-supplied type is kept; the default fills only its absence.
        launch.TryAdd("type", "class:seat");

        // Per-seat key, per-event id — a later event for the same seat is its own row,
        // and re-delivery of the same event collapses onto the same key.
        var native = "class:seat:" + (t.SeatId ?? t.SessionId);
        return new ClassSeatNotice(
            title,
            body,
            native,
            d.GetValueOrDefault("eventId") is { Length: > 0 } eid ? native + ":" + eid : native,
            launch,
            t);
    }
}
