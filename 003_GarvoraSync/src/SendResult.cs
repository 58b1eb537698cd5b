/*
 * Represents each result of sending to the server as one of six nested record cases, which callers
 * can match on.
 */
namespace Garvora.Sync;

/// <summary>
/// Outcome of one delivery attempt to the server.
/// </summary>
public abstract record SendResult
{
    /// <summary>
    /// Private, so only the nested records can derive from it, which keeps the set of cases closed.
    /// </summary>
    private SendResult()
    {
    }

    public sealed record Answered(ServerOutcome Outcome) : SendResult;

    public sealed record NotDelivered(string Error) : SendResult;

    public sealed record Retryable(string Error, long? RetryAfterMs = null) : SendResult;

    public sealed record Lost(string Error) : SendResult;

    public sealed record Unauthorized(string Error = "unauthorized") : SendResult;

    public sealed record Unreadable(string Error) : SendResult;
}
