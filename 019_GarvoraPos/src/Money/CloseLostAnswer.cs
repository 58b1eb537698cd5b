using System.Text.Json.Nodes;

namespace Garvora.Pos.Money;

/// <summary>
/// The one decision the lost uncertain-close answer turns on, and the one reading of a
/// shift node's closeAttempt that answers it. Lives in the library, not in the sale-page
/// script, so it can be a unit test rather than a live drawer counted in a browser.
/// </summary>
public static class CloseLostAnswer
{
    public enum Decision { Journal, Recount, RetryDirect }

    /// <summary>
    /// The read is the whole verdict: the second step in the spec's at-least-once order
    /// is "read <c>GET /shifts/current</c>". There is deliberately no "the
    /// earlier drawer state was open" input.
    /// </summary>
    public static Decision Decide(CurrentShiftRead? now, string? shiftId,
        bool recountShown)
    {
        // A null read counts as no open shift. The id check means an open shift that is not this
        // one is also journalled rather than retried.
        if (now is null || !now.Shift.IsOpen || !Same(now.Shift, shiftId))
            // No open shift matching this one: the close already went through (or the
            // shift is gone), so there is nothing left to retry.
            return Decision.Journal;

        // No recorded attempt, or a recount already shown: retry the close directly.
        // Otherwise the recount must first reach the pad.
        return now.CloseAttempt is null || recountShown
            ? Decision.RetryDirect
            : Decision.Recount;
    }

    public static CloseAttemptRef? AttemptOf(JsonNode? shift)
    {
        if (shift?["closeAttempt"] is not JsonObject a) return null;
        // A closeAttempt object without a readable counted still yields a ref with Counted 0, so
        // Decide sees an attempt and asks for a recount.
        double counted = Num(a["counted"]) ?? 0.0;
        return new CloseAttemptRef(counted, Num(a["expected"]), Num(a["discrepancy"]),
            a["at"] is JsonValue at && at.TryGetValue<string>(out var s) ? s : null);
    }

    private static bool Same(CashShiftRecord shift, string? shiftId)
        => shift.Id == shiftId || ShiftOps.SameShift(shiftId, shift.Id, shift.OpId);

    /// <summary>Stored amounts are whole minor units, but drift values are fractional: take a number either way.</summary>
    private static double? Num(JsonNode? n)
    {
        if (n is not JsonValue v) return null;
        // Double is tried first; the long and int reads are kept for values the double read
        // refuses.
        if (v.TryGetValue<double>(out var d)) return d;
        if (v.TryGetValue<long>(out var l)) return l;
        if (v.TryGetValue<int>(out var i)) return i;
        return null;
    }
}
