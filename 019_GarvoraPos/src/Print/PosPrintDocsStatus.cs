namespace Garvora.Pos.Print;

/// <summary>The cloud save state of the print-docs block as a value. <see cref="Failed"/> is a failed save awaiting a retry;
///   <see cref="Saving"/> is a save that has not yet been answered.</summary>
public enum PrintDocsCloudState
{
    Saved,
    Saving,
    /// <summary>
    /// Paired with Last, the kind whose reason is shown.
    /// </summary>
    Failed,
}

/// <summary>The resolved state and, for <see cref="PrintDocsCloudState.Failed"/>, the reason to show.</summary>
public sealed record PrintDocsCloudStatus(PrintDocsCloudState State, int Count = 0, PrintDocsSaveKind? Last = null)
{
    /// <summary>
    /// Saved with a zero count and no last kind. Being immutable, it can be shared.
    /// </summary>
    public static readonly PrintDocsCloudStatus Clean = new(PrintDocsCloudState.Saved);
}
