/*
 * Declares a per-scope purchase order draft store and a backend that loads suppliers and sends a
 * draft.
 */
namespace Garvora.Tsd.Purchase;

public interface IPoDraftStore
{
    PoDraft Load(string scope);
    void Save(string scope, PoDraft draft);
    void Clear(string scope);
}

public interface IPurchaseBackend
{
    Task<TsdApiResult<IReadOnlyList<PoSupplier>>> SuppliersAsync();
    /// <summary>
    /// The bool flag travels with the draft to the backend on each SendAsync call.
    /// </summary>
    Task<TsdApiResult<PoSendResult>> SendAsync(PoDraft draft, bool send);
}
