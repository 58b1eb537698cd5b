namespace Garvora.Core.Signal;

/// <summary>
/// Local sync-problem codes surfaced as dead letters.
/// </summary>
public static class SyncErrorCodes
{
    /// <summary>Payment finished before the order upsert could commit: the order is not
    /// retried, POST /pay is never repeated, and the conflict screen is hand-only.</summary>
    public const string PaymentUncertain = "payment_uncertain";

    /// <summary>The journal file for a signal could not be read or written. The signal stays
    /// in `failed` for manual retry or discard, never a silent auto-retry.</summary>
    public const string JournalWriteFailed = "journal_write_failed";
}
