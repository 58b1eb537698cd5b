using Garvora.Orders.Taking;

namespace Garvora.Pos.Taking;

/// <summary>
/// The result of draining the pending buffer into the server's operation log.
/// </summary>
/// <param name="Sent">Lines the server now holds in the draft.</param>
/// <param name="Remaining">Lines that did not reach the server yet, in their original order.</param>
/// <param name="FirstError">The first server message of the failure, if any.</param>
public sealed record DraftSendOutcome(
    IReadOnlyList<TicketLine> Sent,
    IReadOnlyList<TicketLine> Remaining,
    string? FirstError = null)
{
    /// <summary>Whether every buffered line reached the server.</summary>
    public bool AllSent => Remaining.Count == 0;
};
