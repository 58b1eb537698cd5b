namespace Garvora.Tsd.Tasks;

// Pure render model for the task list screen.
public sealed record TasksState
{
    public IReadOnlyList<TsdTaskItem> Tasks { get; init; } = Array.Empty<TsdTaskItem>();

    // true = my tasks; false = all.
    public bool Mine { get; init; } = true;

    // Server reported admin. Gates the "Все" scope toggle.
    public bool CanAssign { get; init; }

    /// <summary>
    /// Starts true so the first render shows loading before any fetch completes.
    /// </summary>
    public bool Loading { get; init; } = true;

    // Epoch ms the shown list was fetched; null when nothing loaded and
    // no cache.
    public long? SavedAtMs { get; init; }

    public string? Error { get; init; }

    // Task id from a scan/assign selection.
    public string? FocusId { get; init; }

    // A task whose accept is in flight — disables segment switching.
    public string? BusyId { get; init; }

    // The focused task pinned to the top.
    public IReadOnlyList<TsdTaskItem> Visible
    {
        get
        {
            var focus = FocusId;
            if (focus is null)
                return Tasks;
            // Only the first task with the focused id is pinned; if the id is absent from Tasks
            // the list is returned unchanged.
            var focusTask = Tasks.FirstOrDefault(t => t.Id == focus);
            if (focusTask is null)
                return Tasks;
            // Filtering by id drops every duplicate of the focused id, so the pinned task is never
            // shown twice.
            var rest = Tasks.Where(t => t.Id != focus);
            return new List<TsdTaskItem> { focusTask }.Concat(rest).ToList();
        }
    }
}
