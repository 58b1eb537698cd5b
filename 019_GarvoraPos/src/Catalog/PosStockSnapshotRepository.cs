/*
 * Loads the stock snapshot for a location from object storage, for the owner of the current
 * session. A load fetches the owner's warehouses document, resolves the sales warehouse for the
 * location, then downloads that warehouse's stock document, which is required, and its recipe
 * document, which is optional. PosTileStock parses these, and the result is cached under owner and
 * location for the PosTileStock.Reuse interval. When a load fails, the last cached snapshot is
 * returned, or else local copies read through PeekText, with Failed set.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Garvora.Pos.Catalog;

public sealed class PosStockSnapshotRepository
{
    private readonly Garvora.Core.Storage.IS3Storing _storage;
    private readonly Garvora.Core.Session.ISessionProviding _sessions;
    private readonly System.TimeProvider _time;
    /// <summary>
    /// Each entry holds the snapshot and the Unix milliseconds taken before its fetch began; keys
    /// compare ordinally.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, (PosStockSnapshot Snapshot, long At)> _cache;

    public PosStockSnapshotRepository(Garvora.Core.Storage.IS3Storing storage, Garvora.Core.Session.ISessionProviding sessions, System.TimeProvider? time = null)
    {
        _storage = storage;
        _sessions = sessions;
        _time = time ?? TimeProvider.System;
        _cache = new Dictionary<string, (PosStockSnapshot Snapshot, long At)>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Failed with a non-null Snapshot means older data served after a failed load; Failed with
    /// null means nothing was available.
    /// </summary>
    public sealed record Result(PosStockSnapshot? Snapshot, bool Failed);

    public static string WarehousesKey(string owner) => "users/" + owner + "/inventory/warehouses.json";
    public static string StockKey(string owner, string warehouseId) => $"users/{owner}/inventory/stock.{warehouseId}.json";
    public static string RecipeKey(string owner, string warehouseId) => $"users/{owner}/inventory/recipe-availability.{warehouseId}.json";

    public async System.Threading.Tasks.Task<Result> LoadAsync(string locationId, bool force = false, System.Threading.CancellationToken ct = default)
    {
        string owner;
        try
        {
            owner = await _sessions.CurrentOwnerIdAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // With no owner there is no cache key or storage path, so no fallback is attempted;
            // cancellation still propagates.
            return new Result(null, true);
        }

        // For example, owner "u1" and location "loc7" give the key "u1|loc7".
        var key = owner + "|" + locationId;
        var now = _time.GetUtcNow().ToUnixTimeMilliseconds();
        lock (_cache)
        {
            // A fresh hit is returned without storage access; force skips this check, but the
            // fetched result still replaces the entry.
            if (!force && _cache.TryGetValue(key, out var hit) && now - hit.At < (long)PosTileStock.Reuse.TotalMilliseconds)
                return new Result(hit.Snapshot, false);
        }

        var bucket = _sessions.Brand.DataBucket;
        try
        {
            string? warehouses = null;
            try
            {
                // A failed warehouses download is ignored, and null is passed to SalesWarehouseId.
                warehouses = await _storage.DownloadTextAsync(bucket, WarehousesKey(owner), ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
            }

            var wh = PosTileStock.SalesWarehouseId(warehouses, locationId);
            // This download has no inner catch, so its failure goes to the outer fallback.
            var stock = await _storage.DownloadTextAsync(bucket, StockKey(owner, wh), ct).ConfigureAwait(false);

            string? recipe = null;
            try
            {
                recipe = await _storage.DownloadTextAsync(bucket, RecipeKey(owner, wh), ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
            }

            // Parse gets the time after the downloads, but the cache is stamped with the earlier
            // now, so an entry's age counts from the start of the request.
            var snapshot = PosTileStock.Parse(wh, stock, recipe, _time.GetUtcNow().ToUnixTimeMilliseconds());
            lock (_cache)
            {
                _cache[key] = (snapshot, now);
            }
            return new Result(snapshot, false);
        }
        catch (Exception ex) when (ex is JsonException || ex is not OperationCanceledException)
        {
            // The outer filter catches every exception except cancellation; a cached entry is
            // returned here whatever its age.
            var cached = Cached(key);
            if (cached is not null) return new Result(cached, true);
            return new Result(FromDisk(owner, locationId, bucket), true);
        }
    }

    private PosStockSnapshot? Cached(string key)
    {
        lock (_cache)
        {
            return _cache.TryGetValue(key, out var hit) ? hit.Snapshot : null;
        }
    }

    private PosStockSnapshot? FromDisk(string owner, string locationId, string bucket)
    {
        try
        {
            // Reads use the synchronous PeekText; any exception in this chain yields null rather
            // than a failure.
            var wh = PosTileStock.SalesWarehouseId(_storage.PeekText(bucket, WarehousesKey(owner)), locationId);
            var stock = _storage.PeekText(bucket, StockKey(owner, wh));
            if (stock is null) return null;
            // Parse gets 0L in place of the clock time for a snapshot read through PeekText.
            return PosTileStock.Parse(wh, stock, _storage.PeekText(bucket, RecipeKey(owner, wh)), 0L);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
