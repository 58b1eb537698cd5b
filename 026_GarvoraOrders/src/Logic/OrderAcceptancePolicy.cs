using Garvora.Core.Models;

namespace Garvora.Orders.Logic;

/// <summary>
/// The waiter's acceptance context for one accept/reject <b>call</b>: who this waiter is, plus the lookups that
/// resolve their on-break, accepting and table-waiter state.
/// </summary>
/// <param name="Me">The signed-in waiter.</param>
/// <param name="OnBreakAt">Location id → this waiter is on break there; null disables the break check.</param>
/// <param name="TableWaiterOf">Resolves the table's waiter for an order; null disables the lookup.</param>
/// <param name="AcceptingAt">
/// Location id → this waiter is accepting orders there; null &rarr; the signed-in <see cref="AcceptanceStaff.AcceptingNow"/>.
/// </param>
public sealed record OrderAcceptancePolicy(
    AcceptanceStaff Me,
    Func<string, bool>? OnBreakAt = null,
    Func<string, string, AcceptanceStaff>? TableWaiterOf = null,
    Func<string, bool>? AcceptingAt = null)
{
    /// <summary>Who processes an order &mdash; the SESSION identity, never a passed actor.</summary>
    public AcceptedBy AcceptedBy => new(
        Me.Sub ?? "",
        string.IsNullOrWhiteSpace(Me.Name) ? null : Me.Name.Trim(),
        string.IsNullOrWhiteSpace(Me.App) ? "waiter" : Me.App.Trim().ToLowerInvariant());

    /// <summary>This waiter with <b>both</b> time-of-day truths resolved at <paramref name="locationId"/>.</summary>
    public AcceptanceStaff MeAt(string? locationId)
    {
        var breakAt = OnBreakAt;
        // The break check is opt-in. No lookup, no location or a throwing lookup all mean not on
        // break.
        var onBreak = breakAt is not null && !string.IsNullOrEmpty(locationId) && SafeBool(() => breakAt(locationId));
        var accAt = AcceptingAt;
        // Accepting works differently. With no lookup, the session's own flag stands. With a
        // lookup, a missing location or a failing lookup means not accepting.
        var acceptingNow = accAt is null ? Me.AcceptingNow
            : !string.IsNullOrEmpty(locationId) && SafeBool(() => accAt(locationId));
        // The flags go on a copy, so Me, which MeAt reuses for every location, keeps its own.
        return Me with { OnBreak = onBreak, AcceptingNow = acceptingNow };
    }

    // A failing lookup must not take the gate down &mdash; it reads as false.
    private static bool SafeBool(Func<bool> f) { try { return f(); } catch (Exception) { return false; } }
}
