/*
 * A closed set of per-order sync outcomes, fixed by the private constructor, plus a drain summary
 * of delivered, remaining and quarantined counts.
 */
namespace Garvora.Pos.Offline;

public abstract record SyncOutcome
{
    private SyncOutcome() { }

    public sealed record Delivered() : SyncOutcome
    {
        public static Delivered Instance { get; } = new();
    }
    public sealed record Retry(string Error) : SyncOutcome;
    public sealed record Quarantine(string Error) : SyncOutcome;
}

public sealed record DrainResult(int Delivered, int Remaining, int Quarantined = 0);
