namespace Garvora.Print.Queue;

/// <summary>Durable persistence for the host's queue.</summary>
public interface IPrintJobStore
{
    /// <summary>
    /// Returns the whole queue in one call and Save replaces it in one call; there is no per-job
    /// update.
    /// </summary>
    IReadOnlyList<PrintJob> Load();
    void Save(IReadOnlyList<PrintJob> jobs);
}
