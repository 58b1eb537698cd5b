namespace Garvora.Business.Orders;

/// <summary>How much of a payment may still be returned.</summary>
public sealed record RefundRight(bool CanRefund, double? LimitMajor = null, bool Known = true)
{
    /// <summary>The account owner: no cap of his own.</summary>
    public static readonly RefundRight Owner = new(true);
    /// <summary>No permission.</summary>
    public static readonly RefundRight None = new(false);
    /// <summary>The access could not be determined.</summary>
    public static readonly RefundRight Unknown = new(true, null, Known: false);

    /// <summary>The cap in the payment's own minor units.</summary>
    public long? LimitMinor(string currency) => LimitMajor is { } m ? Refunds.ToMinor(m, currency) : null;
}

/// <summary>
/// One recorded refund. OutcomeUnknown marks an entry whose outcome is not known.
/// </summary>
public sealed record RefundEntry(
    string RefundId, long AmountMinor, string Status,
    string? Reason = null, string? CreatedAt = null, string? Provider = null,
    bool OutcomeUnknown = false)
{
    /// <summary>Only a completed refund counts as returned.</summary>
    public bool Completed => Status == "completed";
}

/// <summary>What one order can still give back.</summary>
public sealed record RefundEligibility(RefundKind Kind, long RemainingMinor = 0, long AvailableMinor = 0,
    string? Provider = null, IReadOnlyList<RefundEntry>? Entries = null, long PendingMinor = 0,
    RefundEntry? Unknown = null)
{
    /// <summary>
    /// When no list was supplied, Entries stays null. This property turns that into an empty list,
    /// so callers can enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<RefundEntry> RefundsList => Entries ?? [];
}
