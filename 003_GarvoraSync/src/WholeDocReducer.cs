namespace Garvora.Sync;

// Whole-document reducer for single canonical documents: pure, deterministic, and sees only the body and its deltas (no I/O).
public sealed class WholeDocReducer : ICopyReducer
{
    public static WholeDocReducer Instance { get; } = new();

    private WholeDocReducer() { }

    // A deletion on the canon itself has no representation here and yields null. The patch replaces the content as a whole; this method does not check its columns.
    public string? Reduce(string? body, CopyDelta delta)
    {
        // A null result means "no change", and callers must not read it as an empty document.
        if (delta.Deleted || delta.Patch is null) return null;
        return JsonText.Write(delta.Patch);
    }
}
