namespace Garvora.Pos.Service.LastCaller;

public abstract record CallerLiveOutcome
{
    /// <summary>
    /// The private constructor limits outcomes to the nested records below.
    /// </summary>
    private CallerLiveOutcome()
    {
    }

    /// <summary>A live response with its known calls, including a successful empty list.</summary>
    public sealed record Done(IReadOnlyList<CallerCall> Calls) : CallerLiveOutcome;

    public sealed record NoJournal(int Status) : CallerLiveOutcome;

    public sealed record Unavailable(string Detail) : CallerLiveOutcome;
}
