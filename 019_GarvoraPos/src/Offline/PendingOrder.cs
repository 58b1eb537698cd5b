namespace Garvora.Pos.Offline;

/// <summary>A cashier-created order waiting to be uploaded.</summary>
/// <param name="PaymentJson">A payment recorded for this order, retained so it still reaches
/// the cloud.</param>
/// <param name="CreateDelivered">The retained create reached the cloud.</param>
/// <param name="Quarantine">The cloud rejected this item.</param>
public sealed record PendingOrder(
    string OrderId,
    string DomainFolder,
    string LocationId,
    string PayloadJson,
    string OfflineRef,
    long CreatedAtMs,
    int Attempts = 0,
    string? LastError = null,
    string? PaymentJson = null,
    bool CreateDelivered = false,
    int Revision = 0,
    string? Quarantine = null,
    QueueActor? Actor = null)
{
    /// <summary>
    /// Any non-null reason, even an empty string, quarantines the order.
    /// </summary>
    public bool IsQuarantined => Quarantine is not null;
}
