/*
 * Maps a sync SignalResult to the text the clerk sees. Confirmed gives Saved, queued gives
 * EditPending, and two known error codes get their own strings. Any other outcome becomes the
 * failure prefix, with the error code appended after a colon when one is present.
 */
using Garvora.Core.Models;
using Garvora.Core.Signal;

namespace Garvora.Sync;

/// <summary>
/// Decision from a sync door to the text the clerk sees.
/// </summary>
public static class SyncFeedback
{
    public static string Message(SignalResult r, SyncStrings s, string? failedPrefix = null)
    {
        if (SignalResults.IsConfirmed(r)) return s.Saved;
        if (SignalResults.IsQueued(r)) return s.EditPending;
        switch (r.Error)
        {
            case "payment_uncertain": return s.PaymentUncertain;
            case "journal_write_failed": return s.JournalWriteFailed;
        }
        string error = r.Error ?? "";
        string prefix = failedPrefix ?? s.NotSentLabel;
        return error.Length > 0 ? prefix + ": " + error : prefix;
    }
}
