namespace Garvora.Core.Models;

/// <summary>
/// Where an item is in the hand-over cycle: its state, who holds it and since when.
/// </summary>
public sealed record CustodyMarker(
    string State,
    string HolderSub,
    string HolderName,
    string PickedUpAt,
    // When the current wait started.
    string? Since = null,
    // The settlement attempt this return closes.
    string? AttemptId = null,
    // Until when an owed item waits.
    string? WaitUntil = null,
    // The copy produced at that return.
    string? ReturnId = null,
    // Why the item is owed.
    string? Reason = null
);
