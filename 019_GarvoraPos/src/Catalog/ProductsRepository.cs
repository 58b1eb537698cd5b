using System.Text.Json;
using Garvora.Core.Session;
using Garvora.Core.Storage;
using Garvora.Pos.Scan;

namespace Garvora.Pos.Catalog;

/// <summary>
/// Lazy, cached, fallback-aware read of the catalog + barcode overlay.
/// Read failures fall back instead of throwing; a cancel still propagates.
/// </summary>
public sealed class ProductsRepository
{
    private IS3Storing _storage;
    private ISessionProviding _sessions;
    private readonly TimeProvider _time;
    private readonly SemaphoreSlim _mutex = new(1, 1);
    private InventoryIndex? _cached;
    private string? _cachedOwner;
    private DateTimeOffset? _loadedAt;
    private int _refreshing;

    public ProductsRepository(IS3Storing storage, ISessionProviding sessions, TimeProvider? time = null)
    {
        _storage = storage;
        _sessions = sessions;
        _time = time ?? TimeProvider.System;
    }

    public static string ProductsKey(string owner) => $"users/{owner}/inventory/products.json";
    public static string ScanIndexKey(string owner) => $"users/{owner}/inventory/barcode-index.json";

    private string Bucket => _sessions.Brand.DataBucket;

    /// <summary>
    /// The current catalog, empty when there isn't one.
    /// </summary>
    public async Task<InventoryIndex> InventoryIndexAsync(CancellationToken ct = default)
    {
        await _mutex.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var owner = await OwnerOrNullAsync(ct).ConfigureAwait(false);
            if (owner is null) return InventoryIndex.Empty;

            // Hit only for the owner's own copy. A miss under a new owner
            // must never be papered over by the previous one's index.
            if (_cached is { } hit && _cachedOwner == owner) return hit;

            var fetched = await FetchNetworkAsync(owner, ct).ConfigureAwait(false);
            if (fetched is not null) { Remember(owner, fetched, fromNetwork: true); return fetched; }

            // Fall back to this owner's own disk copy; empty only when there
            // is none.
            return FromDiskLocked(owner) ?? InventoryIndex.Empty;
        }
        finally
        {
            _mutex.Release();
        }
    }

    /// <summary>
    /// Re-reads the catalog once it is older than <paramref name="maxAge"/>, for a screen that
    /// holds a catalog across a long shift.
    /// </summary>
    /// <remarks>
    /// Bounded to one read in flight; a caller that arrives meanwhile is handed the
    /// current catalog.
    /// </remarks>
    public async Task<InventoryIndex> RefreshIfOlderThanAsync(TimeSpan maxAge, CancellationToken ct = default)
    {
        // The owner is read before taking the mutex so that a slow session lookup does not hold up
        // other readers.
        var owner = await OwnerOrNullAsync(ct).ConfigureAwait(false);
        await _mutex.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (owner is null) return InventoryIndex.Empty;
            // The cache is fresh only if it belongs to this owner and was loaded from the network
            // less than maxAge ago; a disk-loaded copy has no load time and always refreshes.
            if (_cached is not null && _cachedOwner == owner && _loadedAt is { } at
                && _time.GetUtcNow() - at < maxAge) return _cached;
        }
        finally
        {
            _mutex.Release();
        }

        // Only one refresh fetches at a time; a concurrent caller gets whatever is cached for its
        // owner, or Empty.
        if (Interlocked.CompareExchange(ref _refreshing, 1, 0) != 0)
            return await CurrentAsync(owner, ct).ConfigureAwait(false);
        try
        {
            // The network fetch runs outside the mutex so that InventoryIndexAsync callers are not
            // blocked while it is in flight.
            var fresh = await FetchNetworkAsync(owner, ct).ConfigureAwait(false);
            await _mutex.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                if (fresh is not null) { Remember(owner, fresh, fromNetwork: true); return fresh; }
                // When the fetch fails, a copy for another owner is never returned; this falls
                // back to disk and then to Empty.
                return (_cachedOwner == owner ? _cached : null)
                    ?? FromDiskLocked(owner)
                    ?? InventoryIndex.Empty;
            }
            finally
            {
                _mutex.Release();
            }
        }
        finally
        {
            // Reset in finally so a failed or cancelled refresh does not block every later
            // refresh.
            Interlocked.Exchange(ref _refreshing, 0);
        }
    }

    /// <summary>Drop the held copy so the next read goes to the network.</summary>
    public async Task InvalidateAsync(CancellationToken ct = default)
    {
        await _mutex.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            _cached = null;
            _cachedOwner = null;
            _loadedAt = null;
        }
        finally
        {
            _mutex.Release();
        }
    }

    private async Task<InventoryIndex> CurrentAsync(string? owner, CancellationToken ct)
    {
        await _mutex.WaitAsync(ct).ConfigureAwait(false);
        // A cache held for a different owner reads as Empty rather than leaking across owners.
        try { return _cachedOwner == owner ? _cached ?? InventoryIndex.Empty : InventoryIndex.Empty; }
        finally { _mutex.Release(); }
    }

    // ---------------- internals ----------------

    /// <summary>Caller owns <see cref="_mutex"/>.</summary>
    private void Remember(string owner, InventoryIndex index, bool fromNetwork)
    {
        _cached = index;
        _cachedOwner = owner;
        // only a network read starts the age clock; a copy from disk is
        // re-read at the next refresh
        _loadedAt = fromNetwork ? _time.GetUtcNow() : (DateTimeOffset?)null;
    }

    /// <summary>Null when the owner cannot be read; a cancel still propagates.</summary>
    private async Task<string?> OwnerOrNullAsync(CancellationToken ct)
    {
        // Any session failure other than a cancel reads as no owner, and callers then return
        // Empty.
        try { return await _sessions.CurrentOwnerIdAsync(ct).ConfigureAwait(false); }
        catch (Exception e) when (e is not OperationCanceledException) { return null; }
    }

    /// <summary>
    /// Reads the catalog and its overlay from storage. <b><c>null</c> when the catalog read
    /// fails</b>, which the caller must treat as "unknown" rather than "empty". A failure that
    /// <see cref="StorageReadFailures.Classify"/> reports as not found reads as an empty
    /// catalog (<c>{}</c>). A cancel still propagates.
    /// </summary>
    private async Task<InventoryIndex?> FetchNetworkAsync(string owner, CancellationToken ct)
    {
        string raw;

        try
        {
            raw = await _storage.DownloadTextAsync(Bucket, ProductsKey(owner), ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // Only not-found means the catalog is empty; any other failure returns null so callers
            // fall back to the cached or disk copy.
            if (StorageReadFailures.Classify(e) != StorageReadFailure.NotFound)
                return null;
            // nothing published yet
            raw = "{}";
        }

        // The overlay is optional. Failing to read it must not cost the
        // catalog. A cancel still propagates.
        string? scanRaw;
        try
        {
            scanRaw = await _storage.DownloadTextAsync(Bucket, ScanIndexKey(owner), ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // A missing or failed overlay leaves scanRaw null, and the catalog's own barcodes
            // still resolve.
            scanRaw = null;
        }

        return Build(raw, scanRaw);
    }

    /// <summary>Caller owns <see cref="_mutex"/>.</summary>
    private InventoryIndex? FromDiskLocked(string owner)
    {
        var raw = Peek(ProductsKey(owner));
        if (raw is null) return null;
        var index = Build(raw, Peek(ScanIndexKey(owner)));
        // A readable disk copy becomes the cache for this owner.
        if (index is not null) Remember(owner, index, fromNetwork: false);
        return index;
    }

    private string? Peek(string key)
    {
        // Any local read failure counts as no disk copy.
        try { return _storage.PeekText(Bucket, key); }
        catch (Exception) { return null; }
    }

    /// <summary>Null when <paramref name="raw"/> is not a parseable catalog.</summary>
    internal static InventoryIndex? Build(string raw, string? scanRaw)
    {
        ScanProductsFile file;
        // Only a JSON-level failure maps to null; bad individual rows were already dropped inside
        // Parse.
        try { file = ScanProductsFile.Parse(raw); }
        catch (JsonException) { return null; }

        ScanIndexFile? scanIndex = null;
        if (scanRaw is not null)
        {
            try { scanIndex = ScanIndexFile.Parse(scanRaw); }
            catch (JsonException) { /* overlay optional — catalog barcodes still resolve */ }
        }
        return InventoryIndex.Build(file, scanIndex);
    }
}
