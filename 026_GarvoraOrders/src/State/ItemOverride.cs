namespace Garvora.Orders.State;

using Garvora.Core.Models;

// An optimistic per-line override, laid over the server order until it expires at
// ExpiresAt or the server has caught up with it.
public abstract record ItemOverride(long ExpiresAt);

/// <summary>
/// Overwrites only the line's WorkflowStatus, Locked and Completed; every other field stays as the
/// server has it.
/// </summary>
public sealed record ItemStatusOverride(string WorkflowStatus, bool Locked, bool Completed, long ExpiresAt)
    : ItemOverride(ExpiresAt);

public sealed record ItemHeldOverride(bool Held, long ExpiresAt) : ItemOverride(ExpiresAt);

/// <summary>
/// Replaces the server line with the same lineId, or is appended when the server has no such line.
/// </summary>
public sealed record ItemUpsertOverride(OrderItem Item, long ExpiresAt) : ItemOverride(ExpiresAt);

public sealed record ItemRemoveOverride(long ExpiresAt) : ItemOverride(ExpiresAt);
