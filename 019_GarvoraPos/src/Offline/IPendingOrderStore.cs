namespace Garvora.Pos.Offline;

/// <summary>
/// The queue's backing store: the cache database's pending_orders table in
/// production, a dictionary in tests.
/// </summary>
public interface IPendingOrderStore {
    /// <summary>
    /// Upsert keyed by order id, so storing the same order again replaces it rather than
    /// duplicating.
    /// </summary>
    Task UpsertAsync(PendingOrder order);
    Task<PendingOrder?> GetAsync(string orderId);
    Task<IReadOnlyList<PendingOrder>> AllAsync();
    Task DeleteAsync(string orderId);
    Task<int> CountAsync();
}
