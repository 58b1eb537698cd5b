using System.Text.Json.Nodes;
using Garvora.Core.Models;

namespace Garvora.Orders.Logic;

/// <summary>
/// Hold-timer arithmetic shared across surfaces.
///
/// <para>This logic decides <i>when to notify</i> about a held course. It does not
/// decide <i>which course fires when</i>.</para>
/// </summary>
public static class CourseHold {
    public const int DefaultRemindMin = 30;

    /// <summary>The hold alert threshold in minutes for an outlet.
    ///
    /// <para>Returns null when coursing is off or when holdRemindMin is zero or negative
    /// (no alert). An unset holdRemindMin gives the 30′ default. Positive values over
    /// the 240′ cap are clamped to it.</para></summary>
    public static int? RemindMin(bool coursingEnabled, int? holdRemindMin) {
        if (!coursingEnabled) return null;
        if (holdRemindMin is not int v)
            return DefaultRemindMin;                        // not set → default
        // A set value of zero or below means alerts are off. It does not fall back to the default.
        return v > 0 ? Math.Min(v, RemindMaxMin) : null;
    }

    public const int RemindMaxMin = 240;

    /// <summary>Sanitize a raw remindMin value: a non-negative integer, or null (off) for
    /// any invalid input.
    /// <para>Only a finite JSON number is accepted. Anything else (non-numbers, NaN,
    /// infinities, negatives) becomes null = off. The result is capped at 240.</para></summary>
    public static int? SanitizeRemindMin(JsonNode? raw) {
        if (raw is not JsonValue jv || jv.GetValueKind() != System.Text.Json.JsonValueKind.Number)
            return null;
        double d = jv.GetValue<double>();
        if (double.IsNaN(d) || double.IsInfinity(d)) return null;
        // Rounding happens before the sign check. So -0.4 becomes 0 and is kept as an explicit
        // zero, while -0.6 becomes -1 and turns into null. 29.5 rounds to 30.
        long f = (long)Math.Floor(d + 0.5); // round half up
        if (f < 0) return null;
        // The result is never negative here, so 0 passes through unchanged. RemindMin later reads
        // 0 as "no alert".
        return (int)Math.Min(f, RemindMaxMin);
    }

    /// <summary>One order's held course and how long it has waited, or null when there is
    /// no held course or the hold timestamp is invalid. PastThreshold is set when a
    /// threshold applies and the wait has reached it.</summary>
    public static CourseHoldWait? Wait(int? heldCourse, string? heldSince, long nowMs, int? remindMin) {
        if (heldCourse is null or < 1) return null;
        long? start = Coursing.ParseIsoMs(heldSince);
        if (start is null) return null;                     // invalid timer → never alert
        // A hold timestamp in the future gives a negative difference. It floors to a negative
        // count, and the Max clamps that to 0. Example: 90000 ms gives 1 minute, and -30000 ms
        // gives 0.
        int m = (int)Math.Max(0, FloorDiv(nowMs - start.Value, 60000L));
        // With a null threshold there is never an alert, however long the wait. The check is ≥, so
        // reaching the threshold exactly counts as past it.
        return new(heldCourse.Value, m, remindMin is int t && m >= t);
    }
    public static CourseHoldWait? Wait(OrderSummary o, long nowMs, int? remindMin)
        => Wait(o.HeldCourse, o.HeldSince, nowMs, remindMin);

    /// <summary>Longest wait across a table's orders, or null when none of them has a
    /// held course.</summary>
    public static CourseHoldWait? TableWait(IEnumerable<OrderSummary> orders, long nowMs, int? remindMin) {
        CourseHoldWait? worst = null;
        foreach (var o in orders) {
            var w = Wait(o, nowMs, remindMin);
            // Strict > means that on equal minutes the first order seen wins. Orders without a
            // valid hold are skipped, so an empty sequence gives null.
            if (w is not null && (worst is null || w.Minutes > worst.Minutes)) worst = w;
        }
        return worst;
    }

    /// <summary>Minutes since the earliest hold of a course on a full item list, or null
    /// when no held line of that course has a valid hold timestamp.</summary>
    public static int? HeldCourseWaitMin(IEnumerable<OrderItem> items, int course, long nowMs) {
        long? since = null;
        foreach (var it in items)
            if (it.Held == true && Coursing.EffectiveCourse(it) == course) {
                long? t = Coursing.ParseIsoMs(it.HeldAt);
                // Lines whose HeldAt fails to parse are ignored. They neither start the timer nor
                // block the other lines.
                if (t is long tl && (since is null || tl < since)) since = tl;
            }
        if (since is null) return null;
        return (int)Math.Max(0, FloorDiv(nowMs - since.Value, 60000L));
    }

    /// <summary>Short label for a hold wait: course and minutes.</summary>
    public static string SchemeLabel(CourseHoldWait w) => $"⏳ {w.Course} · {w.Minutes}′";

    /// <summary>{n}/{min} token expansion of a localized template.</summary>
    public static string Badge(string template, CourseHoldWait w)
        => template.Replace("{n}", w.Course.ToString(System.Globalization.CultureInfo.InvariantCulture))
                   .Replace("{min}", w.Minutes.ToString(System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>Item changes that release the requested held lines for prep-ahead.
    /// Null when none of the requested lines is held.</summary>
    public static JsonObject? PrepAheadPayload(IReadOnlyList<OrderItem> items, IEnumerable<string> lineIds) {
        var want = lineIds.ToHashSet();
        // Requested ids that are missing or not held are dropped without a message. Distinct keeps
        // one change per line even when the items repeat a LineId.
        var ids = items.Where(i => want.Contains(i.LineId) && Coursing.IsHeldLine(i))
                       .Select(i => i.LineId).Distinct().ToList();
        if (ids.Count == 0) return null;
        return new JsonObject {
            ["itemChanges"] = new JsonArray(ids.Select(id => (JsonNode)new JsonObject {
                ["lineId"] = id, ["held"] = false, ["prepAhead"] = true
            }).ToArray())
        };
    }
    /// <summary>A pushed-ahead line: marked prepAhead and no longer held.</summary>
    public static bool IsPrepAheadLine(this OrderItem item)
        => item.PrepAhead == true && item.Held != true;

    /// <summary>Floor division (rounds toward negative infinity)</summary>
    private static long FloorDiv(long a, long b) {
        // Negating first makes integer division round toward negative infinity, where C# division
        // rounds toward zero. Example: a = -59999, b = 60000 gives -1, not 0. Negating
        // long.MinValue would overflow.
        if (a < 0) return -((-a + b - 1) / b);
        return a / b;
    }
}
