namespace Garvora.Sync;

// Result of fetching a canonical body: either found or missing.
public abstract record Fetched
{
    /// <summary>
    /// The private constructor closes the hierarchy, so Found and MissingCanon are the only cases a
    /// switch has to cover.
    /// </summary>
    private Fetched() { }

    // The canon exists, carrying its body, its version token and its sequence cursor.
    public sealed record Found(string Body, string? Version = null, long? Seq = null) : Fetched;

    // The canon does not (yet) exist; not an error.
    public sealed record MissingCanon : Fetched;

    /// <summary>
    /// One shared instance; MissingCanon has no members, so any two compare equal anyway.
    /// </summary>
    public static Fetched Missing { get; } = new MissingCanon();
}
