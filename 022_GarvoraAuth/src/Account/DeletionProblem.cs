namespace Garvora.Auth.Account;

/// <summary>
/// Why the server refused a deletion call.
/// </summary>
public abstract record DeletionProblem
{
    /// <summary>
    /// The private constructor limits the cases to the three nested records, so a switch over them
    /// is complete.
    /// </summary>
    private DeletionProblem() { }

    /// <summary>A fresh recent proof is required.</summary>
    public sealed record Reauth(ReauthProblem Problem) : DeletionProblem;

    /// <summary>A server-side problem with its code and whether it may be retried.</summary>
    public sealed record Server(string Code, bool Retryable, string? Reason = null) : DeletionProblem;

    /// <summary>The deletion status is currently unavailable.</summary>
    public sealed record StatusUnavailable : DeletionProblem;
}
