namespace Garvora.Sync;

/// <summary>
/// A snapshot of the sync queue suited to driving and explaining the sync indicator. The four
/// waiting statuses distinguish "haven't tried" from "tried, no verdict" so the indicator can say
/// <i>why</i> something is unsent:
/// <list type="bullet">
///   <item><description><see cref="Pending"/>: local only, never sent in this run — online (or a moment away from it).</description></item>
///   <item><description><see cref="Submitted"/>: delivered, awaiting accept/reject — connected but the server hasn't answered.</description></item>
///   <item><description><see cref="Uncertain"/> / <see cref="UncertainFinancial"/>: the link failed after
///   (possibly) delivering — the likely reason this device appears offline. The tail of both feeds the
///   indicator's offline hint.</description></item>
/// </list>
/// The failure statuses persist until the user retries or discards them.
/// </summary>
public sealed record SyncStatus
{
    /// <summary>Rows not yet sent (including ones we couldn't send, e.g. offline).</summary>
    public int Pending { get; init; }

    /// <summary>Rows delivered but not yet accepted or rejected.</summary>
    public int Submitted { get; init; }

    /// <summary>Rows that lost the link after possibly being delivered (non-financial only).</summary>
    public int Uncertain { get; init; }

    /// <summary>Financial rows that lost the link after possibly being delivered.</summary>
    public int UncertainFinancial { get; init; }

    /// <summary>Rows the server rejected while a surrogate was involved.</summary>
    public int Conflict { get; init; }

    /// <summary>Rows explicitly rejected by the server.</summary>
    public int Rejected { get; init; }

    /// <summary>Rows that failed before reaching the server.</summary>
    public int Quarantined { get; init; }

    /// <summary>Waiting rows belonging to *other* users (only visible when the DAO is unscoped). Excluded from <see cref="Waiting"/> / <see cref="Failed"/> and from the next-login conversion so another user's waiting work is never surfaced as yours. Always zero in production (per-user DB file).</summary>
    public int OthersWaiting { get; init; }

    /// <summary>A session refresh was rejected — a force-rotation or session revocation. Not a failure: every waiting row keeps the same <c>operation_id</c>, so once the user signs back in they retry identically. The indicator surfaces "Sign in to resume sending" only while this is set (see <see cref="Decide.CanResume"/>).</summary>
    public bool AuthRequired { get; init; }

    /// <summary>The most recent user-relevant error recorded on a sync row. Context for the indicator only — it does not decide busy/offline/conflicted/idle (those stay on the buckets below). Null when there is no error to surface or the underlying column is unreadable.</summary>
    public string? LastError { get; init; }

    /// <summary>Millis since epoch of the oldest still-waiting row, or null on an empty queue. Cautious-phrasing context for the quarantine path (a pre-server failure the user can't explain can't be retried away): the overdue-offline escalation can upgrade when the oldest waiting work is also older than some staleness threshold. Gated on <see cref="Waiting"/> &gt; 0 so a single corrupt old row can't falsely trigger it.</summary>
    public long? OldestWaitingCreatedAtMs { get; init; }

    /// <summary>Rows still owed to the server — either not yet sent or sent but unconfirmed.</summary>
    public int Waiting => Pending + Submitted + Uncertain + UncertainFinancial;

    /// <summary>Rows that still need the user's attention (rejected, conflicted, or quarantined).</summary>
    public int Failed => Rejected + Conflict + Quarantined;

    /// <summary>True when there is nothing waiting and nothing failed (robust to unknown bucket keys).</summary>
    public bool IsIdle => Waiting == 0 && Failed == 0;
}
