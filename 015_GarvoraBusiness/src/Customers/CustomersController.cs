namespace Garvora.Business.Customers;

/// <summary>
/// The customer list screen, platform-neutral: load the customer set (no search query — search
/// is a pure filter over the full list, so a query keystroke never round-trips), filter client-side,
/// and answer the empty-state question.
/// </summary>
public sealed class CustomersController(
    Func<CancellationToken, Task<IReadOnlyList<CustomerEntry>?>> load,
    Action<Exception>? onError = null)
{
    /// <summary>The full list from the last successful load — null until one lands.</summary>
    public IReadOnlyList<CustomerEntry>? All { get; private set; }

    /// <summary><see cref="All"/> filtered by the live query.</summary>
    public IReadOnlyList<CustomerEntry>? Shown =>
        All is { } all ? CustomersLogic.Search(all, Query) : null;

    /// <summary>
    /// Set only while a load is in flight; RefreshAsync uses it to refuse a second concurrent load.
    /// </summary>
    public bool Loading { get; private set; }

    /// <summary>The last load returned nothing and no earlier list is held.</summary>
    public bool Empty { get; private set; }

    /// <summary>Live search text; change it through <see cref="SetQuery"/>.</summary>
    public string Query { get; private set; } = "";

    /// <summary>The search field has text, so an empty <see cref="Shown"/> means "no results for
    /// that search" rather than "no customers".</summary>
    public bool NothingFound => Query.Trim().Length > 0;

    public event Action? Changed;

    public void SetQuery(string query)
    {
        // Setting the same text again raises no Changed event.
        if (Query == query) return;
        Query = query;
        Changed?.Invoke();   // client-side filter; no refetch
    }

    /// <summary><paramref name="force"/> refetches even when already loaded (a refresh tap, never a
    /// search keystroke); <see cref="All"/> stays null until a load lands, so the first call always
    /// loads.</summary>
    public async Task RefreshAsync(bool force = false, CancellationToken ct = default)
    {
        // A call arriving mid-load is dropped, not queued, so a forced refresh during a load does
        // nothing.
        if (Loading) return;                                  // never stack loads
        if (All is not null && !force) return;                // already have the set
        (Loading, Empty) = (true, false);                     // loading outranks the later states
        Changed?.Invoke();
        IReadOnlyList<CustomerEntry>? result = null;
        try { result = await load(ct); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { Loading = false; return; }  // never push UI after teardown
        catch (Exception ex) { onError?.Invoke(ex); }         // transports may throw instead of returning null
        // No response and no earlier list: empty + Loading off shows the "no network" line
        // rather than a retry spinner that can't help.
        if (result is null) Empty = All is null;
        else All = result;
        Loading = false;
        Changed?.Invoke();
    }
}
