namespace Garvora.Tsd;

using Garvora.Sync;

/// <summary>
/// Lokaler Index einer Seite: Rev, Lager, Einstellungen, verfügbare
/// Operationen, Synchro-Zeitpunkt sowie <c>lots</c> und <c>cells</c> als JSON.
/// </summary>
public sealed record SnapshotMeta(
    string Scope,
    string Rev,
    TsdWarehouse Warehouse,
    TsdSettings Settings,
    IReadOnlyDictionary<TsdOperationKind, TsdServerAvailability> Operations,
    long SyncedAtMs,
    string GeneratedAt,
    string LotsJson,
    string CellsJson);

/// <summary>
/// Schlüssel des lokalen Index: Identität samt Lagerplatz und Lager.
/// </summary>
public static class SnapshotScope
{
    /// <summary>
    /// Joined with '|', so an identity key containing '|' could produce the same scope as another
    /// pair.
    /// </summary>
    public static string Of(string identityKeyWithLocation, string warehouseId)
        => $"{identityKeyWithLocation}|{warehouseId}";

    public static string Of(CacheIdentity identity, TsdWarehouse w)
        => Of(identity.Key(w.LocationId), w.Id);
}

/// <summary>Von einem Callback geführte Seitenquelle (Adapter ohne Zusatzdatei).</summary>
public sealed class DelegateSnapshotSource(
    Func<string, string?, Task<TsdApiResult<TsdSnapshotPage>>> page) : ISnapshotSource
{
    /// <summary>
    /// The cancellation token is not passed to the callback, so cancellation only takes effect
    /// between pages.
    /// </summary>
    public Task<TsdApiResult<TsdSnapshotPage>> PageAsync(
        string warehouseId, string? since, CancellationToken ct = default) => page(warehouseId, since);
}

/// <summary>
/// Stammdaten-Synchro des TSD: vom letzten Rev an seitenweise in den Store,
/// höchstens <c>maxPages</c> Seiten je Runde.
/// </summary>
public sealed class SnapshotSync(
    ISnapshotStore store,
    ISnapshotSource source,
    Func<long>? clock = null,
    int maxPages = 64)
{
    private readonly ISnapshotStore store = store;
    private readonly ISnapshotSource source = source;
    private readonly int maxPages = maxPages;
    private readonly Func<long> _clock = clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

    /// <summary>
    /// Eine Synchro-Runde: blättert ab dem gelesenen Rev der Seite, bis keine
    /// weitere Seite folgt; ein gescheiterter Block (<seealso cref="TsdApiResult{T}"/>)
    /// bricht ab und wird nicht in den Store geschrieben. <paramref name="scope"/>
    /// wählt den lokalen Index (siehe <see cref="SnapshotScope.Of(string,string)"/>).
    /// </summary>
    public async Task<TsdApiResult<Report>> SyncAsync(
        string scope, string warehouseId, CancellationToken ct = default)
    {
        // A null rev (nothing stored yet) is sent as a null since.
        string? rev = store.Rev(scope);
        int pages = 0, products = 0;
        bool full = false;

        // Caps one round. If the cap is hit while More is still true, the round ends with Ok and
        // the remaining pages are left for a later call.
        while (pages < maxPages)
        {
            TsdApiResult<TsdSnapshotPage> page;
            try
            {
                page = await source.PageAsync(warehouseId, rev, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                page = new TsdApiResult<TsdSnapshotPage>.Network(ex.Message);
            }

            // A failure returns at once, but pages already applied in this round stay in the
            // store.
            if (page is not TsdApiResult<TsdSnapshotPage>.Ok ok)
                return page.Map(_ => new Report(0, 0, false));

            // Each page is stored before the next request, with a fresh clock reading per page.
            store.Apply(scope, ok.Value, _clock());
            pages++;
            products += ok.Value.ProductList.Count;
            // Full stays true once any page in the round was full.
            full = full || ok.Value.Full;
            rev = ok.Value.Rev;
            if (!ok.Value.More)
                break;
        }

        return new TsdApiResult<Report>.Ok(new Report(pages, products, full));
    }

    public sealed record Report(int Pages, int Products, bool Full);
}
