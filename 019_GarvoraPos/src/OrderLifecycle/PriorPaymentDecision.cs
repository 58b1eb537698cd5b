namespace Garvora.Pos.OrderLifecycle;

using System.Text.Json.Nodes;

/// <summary>
/// The reopen-vs-blocked decision
/// (<see cref="PosOrderLifecycle.Decide"/>). <see cref="None"/> =
/// reopen → in_progress; <see cref="Part"/> = reopen with the carried
/// partials; <see cref="Blocked"/> = reopen blocked.
/// </summary>
public abstract record PriorPaymentDecision
{
    /// <summary>
    /// The private constructor means only the nested None, Part and Blocked can derive from this
    /// record. A switch over those three therefore covers every decision.
    /// </summary>
    private PriorPaymentDecision()
    {
    }

    /// <summary>Reopen cleanly (no prior money) → status in_progress.</summary>
    public sealed record None : PriorPaymentDecision;

    /// <summary>
    /// Reopen with the prior partials carried forward.
    /// </summary>
    /// <param name="Parts">The carried partials.</param>
    public sealed record Part(IReadOnlyList<JsonObject> Parts) : PriorPaymentDecision
    {
        /// <summary>Sum of the carried partials' amountMinor.</summary>
        public long PriorPaidMinor => Parts.Sum(p => (long)PosPriorPayment.Num(p["amountMinor"]));
    }

    /// <summary>
    /// Blocked, with the reason explaining this order's prior money.
    /// </summary>
    public sealed record Blocked(string Reason) : PriorPaymentDecision;
}
