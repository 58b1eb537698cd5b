namespace Garvora.Print.Queue;

/// <summary>Non-durable store. Used by tests, dry runs, and targets with no
/// filesystem access.</summary>
public sealed class MemoryJobStore(IReadOnlyList<PrintJob>? initial = null) : IPrintJobStore
{
    /// <summary>States handed to the host. Assigned once per save, so a reader
    /// can never observe a half-built list.</summary>
    public volatile IReadOnlyList<PrintJob> Saved = initial ?? [];
    /// <summary>
    /// Returns the very list last saved, not a copy, so a caller mutating a mutable list it passed
    /// to Save changes what Load returns.
    /// </summary>
    public IReadOnlyList<PrintJob> Load() => Saved;
    public void Save(IReadOnlyList<PrintJob> jobs) => Saved = jobs;
}
