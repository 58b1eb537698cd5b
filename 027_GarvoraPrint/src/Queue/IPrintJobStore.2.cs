namespace Garvora.Print.Queue;

/// Persisted print jobs.
public interface IPrintJobStore
{
    /// <summary>
    /// Jobs persisted by the last Save.
    /// </summary>
    IReadOnlyList<PrintJob> Load();

    void Save(IReadOnlyList<PrintJob> jobs);
}

/// Queue state.
public enum JobStatus
{
    Queued,
    Sending,
    Done,

    /// Queued on the PC.
    QueuedOnPc,

    /// <summary>
    /// Used only when nothing could have printed; see Uncertain.
    /// </summary>
    Failed,

    /// Transport failed during transmit. The printer/bridge may already have
    /// physically printed, so this is shown as Check printer, not Failed.
    Uncertain,
}
