namespace Garvora.Pos.Card;

/// <summary>Owns unresolved-reconcile user experience.</summary>
public abstract record PosReconcileDecision
{
    /// <summary>
    /// The private constructor closes the hierarchy to Approved, Declined and Unknown.
    /// </summary>
    private PosReconcileDecision()
    {
    }

    /// <summary>A reconciled approval and any provisional tip.</summary>
    public sealed record Approved(string TransactionId, long TipMinor = 0, bool TipUnknown = false)
        : PosReconcileDecision;

    /// <summary>A reconciled decline.</summary>
    public sealed record Declined : PosReconcileDecision
    {
        /// <summary>
        /// Declined has no fields, so one shared instance is reused.
        /// </summary>
        public static Declined Instance { get; } = new();
    }

    /// <summary>Unknown determination; the app must invoke its configured manual/abort fallback.</summary>
    public sealed record Unknown : PosReconcileDecision
    {
        public static Unknown Instance { get; } = new();
    }
}
