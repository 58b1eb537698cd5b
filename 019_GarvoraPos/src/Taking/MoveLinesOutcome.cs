using System.Linq;

namespace Garvora.Pos.Taking;

/// <summary>Outcome of moving order lines from the client's perspective.</summary>
public abstract record MoveLinesOutcome
{
    /// <summary>
    /// Private constructor closes the hierarchy: only the nested records can derive, so a switch
    /// over these cases is exhaustive.
    /// </summary>
    private MoveLinesOutcome() { }

    /// <summary>Positions were moved.</summary>
    public sealed record Done(bool All) : MoveLinesOutcome;

    /// <summary>The server refused the action, mapped to a <see cref="MergeBlock"/>.</summary>
    public sealed record Blocked(MergeBlock Reason) : MoveLinesOutcome;

    /// <summary>The server order changed since the last pull.</summary>
    public sealed record Stale : MoveLinesOutcome;

    /// <summary>The action could not be sent.</summary>
    public sealed record Offline : MoveLinesOutcome;

    /// <summary>
    /// The caller lacks permission for the move.
    /// </summary>
    public sealed record NoAccess : MoveLinesOutcome;

    /// <summary>
    /// The move was cancelled before completing.
    /// </summary>
    public sealed record Cancelled : MoveLinesOutcome;

    public sealed record Failed : MoveLinesOutcome;

    public sealed record SourceFailed : MoveLinesOutcome;
}
