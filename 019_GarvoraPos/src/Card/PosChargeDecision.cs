namespace Garvora.Pos.Card;

/// <summary>Owns charge user experience and post-acceptance state basis.</summary>
public abstract record PosChargeDecision
{
    /// <summary>
    /// The private constructor lets only the nested records derive, so a switch over these five
    /// cases is exhaustive.
    /// </summary>
    private PosChargeDecision()
    {
    }

    /// <summary>A charge that could be provisionally accepted.</summary>
    public sealed record Approved(TerminalChargeResult Result) : PosChargeDecision;

    /// <summary>A charge that did not complete or was rejected.</summary>
    public sealed record Declined(string Reason) : PosChargeDecision;

    /// <summary>A charge whose terminal outcome was inconclusive.</summary>
    public sealed record Unavailable(string Reason) : PosChargeDecision;

    /// <summary>Records the customer's manual-card choice.</summary>
    public sealed record Manual : PosChargeDecision
    {
        /// <summary>
        /// Manual carries no data, so one shared instance serves all uses; record equality still
        /// treats any two instances as equal.
        /// </summary>
        public static Manual Instance { get; } = new();
    }

    /// <summary>Records that the charge needs an unresolved-reconcile answer.</summary>
    public sealed record Reconcile : PosChargeDecision
    {
        /// <summary>
        /// Like Manual, this case has no fields and reuses a single instance.
        /// </summary>
        public static Reconcile Instance { get; } = new();
    }
}
