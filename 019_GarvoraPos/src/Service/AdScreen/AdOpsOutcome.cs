namespace Garvora.Pos.Service.AdScreen;

/// <summary>
/// Result of sending advertisement operations: accepted, refused with a
/// code, or unreachable.
/// </summary>
public abstract record AdOpsOutcome
{
    /// <summary>
    /// The private constructor limits cases to the three nested records.
    /// </summary>
    private AdOpsOutcome() { }

    public sealed record Done(long Version) : AdOpsOutcome;

    public sealed record Rejected(string Code, int Status) : AdOpsOutcome;

    public sealed record Unavailable(string Detail) : AdOpsOutcome;
}
