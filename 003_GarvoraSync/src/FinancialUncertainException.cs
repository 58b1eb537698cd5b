namespace Garvora.Sync;

/// <summary>An immediate financial command resolved definitively uncertain, or a
/// stored financial draft was dropped as blocked rather than rejected.
/// Thrown by <see cref="CommandStore"/> so the caller surfaces a
/// distinct blocked state and never silently auto-resubmits.</summary>
public sealed class FinancialUncertainException(string entity, string blockingOperationId)
    : Exception($"financial command {blockingOperationId} on {entity} may have reached the server")
{
    /// <summary>The entity the blocked command targets.</summary>
    public string Entity { get; } = entity;

    /// <summary>Operation id of the keyed operation currently blocking submits for the entity.</summary>
    public string BlockingOperationId { get; } = blockingOperationId;
}
