using System.Diagnostics.CodeAnalysis;

namespace Garvora.Print.Queue;

/// Wire ids for <see cref="JobStatus"/> — the single source of truth shared
/// by the status endpoint, the dashboard modal and the Android tab's reply
/// parsing, so the three can never drift apart. Keep these stable: they are
/// what sits in `print.queue.json` on disk and in `text/plain` replies the
/// shared client already parses. The dashboard's translated names live in
/// its `queue.json`; for the tab the wire id IS the label (its notify events
/// are English by delivery contract).
public static class JobStatusWire
{
    /// <summary>
    /// Any status without its own arm, including Uncertain, writes "uncertain", so a newly added
    /// enum member would silently persist as uncertain until given an explicit id here.
    /// </summary>
    public static string Wire(this JobStatus s) => s switch
    {
        JobStatus.Queued => "queued",
        JobStatus.Sending => "sending",
        JobStatus.Done => "done",
        JobStatus.QueuedOnPc => "pc-queued",
        JobStatus.Failed => "failed",
        _ => "uncertain",
    };

    /// <summary>
    /// Inverse of Wire; unknown or empty ids return null so callers pick their own fallback rather
    /// than guessing a status.
    /// </summary>
    public static JobStatus? FromWire(string s) => s switch
    {
        "queued" => JobStatus.Queued,
        "sending" => JobStatus.Sending,
        "done" => JobStatus.Done,
        "pc-queued" => JobStatus.QueuedOnPc,
        "failed" => JobStatus.Failed,
        "uncertain" => JobStatus.Uncertain,
        _ => null,
    };

    /// <summary>True for the statuses a job never leaves (until an
    /// explicit dashboard resend, which re-queues it as a fresh ticket).</summary>
    public static bool IsTerminal(this JobStatus s) =>
        s is JobStatus.Done or JobStatus.QueuedOnPc or JobStatus.Failed or JobStatus.Uncertain;
}
