using System.IO;
using System.Net.Http;
using System.Windows.Media.Imaging;

namespace Garvora.Delivery.Windows.Map;

/// <summary>
/// Disk + memory cache for OpenStreetMap raster tiles.
///
/// Invariant: tiles live on disk with a 7-day freshness window and a small
/// in-memory LRU on top. Any load failure (offline, HTTP error, undecodable
/// bytes) returns null and the caller keeps whatever it already paints; there
/// is no synthetic fallback that could be mistaken for offline truth.
///
/// Policy: OSM's tile usage policy requires a valid User-Agent identifying the
/// application -- the caller supplies it; requests are throttled to two
/// concurrent fetches and failures are cooled down so a pan over an offline
/// box cannot hammer the tile server.
/// </summary>
public sealed class OsmTileCache
{
    public const string DefaultUrlTemplate = "https://tile.openstreetmap.org/{z}/{x}/{y}.png";

    /// <summary>Disk freshness window.</summary>
    public static readonly TimeSpan DiskFresh = TimeSpan.FromDays(7);

    /// <summary>
    /// A tile that failed to load is skipped for this long, so repeated repaints over an offline
    /// area return null at once.
    /// </summary>
    private static readonly TimeSpan FailPause = TimeSpan.FromSeconds(30);
    /// <summary>
    /// The semaphore is static, so the two-fetch limit covers every cache instance in the process,
    /// not each one.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(2);
    /// <summary>
    /// This caps decoded tiles held in memory. The least recently used tile is dropped once the
    /// count passes this.
    /// </summary>
    private const int MemoryCap = 256;

    private readonly HttpClient _http;
    private readonly string _diskRoot;
    private readonly string _urlTemplate;
    private readonly object _lock = new();
    /// <summary>
    /// _memory and _lru are always changed together under _lock; every key in the dictionary points
    /// at its own node in the list.
    /// </summary>
    private readonly Dictionary<string, LinkedListNode<(string Key, BitmapSource Image)>> _memory = new();
    private readonly LinkedList<(string Key, BitmapSource Image)> _lru = new();
    private readonly Dictionary<string, DateTime> _failed = new();

    public OsmTileCache(string cacheDirectory, string userAgent, string urlTemplate = DefaultUrlTemplate)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(cacheDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(userAgent);
        _diskRoot = cacheDirectory;
        _urlTemplate = urlTemplate;
        // The client lives as long as the cache and is never disposed here. A tile request that
        // takes longer than 20 s surfaces as TaskCanceledException.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        // If the UA fails to parse, add it raw so requests never go out
        // without one.
        if (!_http.DefaultRequestHeaders.UserAgent.TryParseAdd(userAgent))
            _http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", userAgent);
    }

    public string CacheDirectory => _diskRoot;

    private static string Key(int z, int x, int y) => $"{z}/{x}/{y}";

    /// <summary>Memory hit without IO or network -- safe on the UI thread.</summary>
    public BitmapSource? Cached(int z, int x, int y)
    {
        lock (_lock)
        {
            if (!_memory.TryGetValue(Key(z, x, y), out var node))
                return null;
            // Moving the node to the front marks it most recently used, so eviction from the tail
            // drops the coldest tile.
            _lru.Remove(node);
            _lru.AddFirst(node);
            return node.Value.Image;
        }
    }

    /// <summary>
    /// Resolve one tile: memory, then disk (fresh, or stale when the network
    /// fails), then the network. Returns null on unrecoverable failure; the
    /// caller keeps its existing raster.
    /// </summary>
    public async Task<BitmapSource?> GetAsync(int z, int x, int y, Func<bool> wanted)
    {
        var hot = Cached(z, x, y);
        if (hot is not null)
            return hot;

        var key = Key(z, x, y);
        lock (_lock)
        {
            // A tile still cooling down is refused before it waits on the semaphore, so it never
            // takes one of the two fetch slots.
            if (_failed.TryGetValue(key, out var until) && until > DateTime.UtcNow)
                return null;
        }

        await Gate.WaitAsync();
        try
        {
            // Checked after the wait, because a tile may have scrolled out of view while queued;
            // it is then not fetched.
            if (!wanted())
                return null;

            // Checked again, because another request for the same tile may have finished while
            // this one waited on the gate.
            var already = Cached(z, x, y);
            if (already is not null)
                return already;

            return await Task.Run(() => LoadAsync(z, x, y, key)).ConfigureAwait(false);
        }
        finally
        {
            Gate.Release();
        }
    }

    private string Url(int z, int x, int y)
        => _urlTemplate
            .Replace("{z}", z.ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal)
            .Replace("{x}", x.ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal)
            .Replace("{y}", y.ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal);

    private async Task<BitmapSource?> LoadAsync(int z, int x, int y, string key)
    {
        var file = Path.Combine(_diskRoot, z.ToString(System.Globalization.CultureInfo.InvariantCulture),
            x.ToString(System.Globalization.CultureInfo.InvariantCulture),
            $"{y.ToString(System.Globalization.CultureInfo.InvariantCulture)}.png");

        byte[]? bytes = null;
        var fresh = false;
        try
        {
            if (File.Exists(file))
            {
                bytes = await File.ReadAllBytesAsync(file).ConfigureAwait(false);
                // Stale bytes are kept even when the file is too old. If the network fetch below
                // fails, they are still decoded and shown.
                fresh = DateTime.UtcNow - File.GetLastWriteTimeUtc(file) < DiskFresh;
            }
        }
        catch (IOException)
        {
            // An unreadable file is treated as a cache miss, so the code falls through to the
            // network.
            bytes = null;
        }
        catch (UnauthorizedAccessException)
        {
            bytes = null;
        }

        if (!fresh)
        {
            try
            {
                bytes = await _http.GetByteArrayAsync(Url(z, x, y)).ConfigureAwait(false);
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                    // A failed disk write still returns the downloaded tile; only the cache copy
                    // is lost.
                    await File.WriteAllBytesAsync(file, bytes).ConfigureAwait(false);
                }
                catch (IOException) { /* cache is an optimisation */ }
                catch (UnauthorizedAccessException) { /* cache is an optimisation */ }
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException)
            {
                // keep whatever stale bytes we already have
            }
        }

        // Bytes that cannot be decoded are treated like a failed fetch, so the tile also enters
        // the cool-down.
        var image = bytes is null ? null : Decode(bytes);
        lock (_lock)
        {
            if (image is null)
            {
                _failed[key] = DateTime.UtcNow + FailPause;
                return null;
            }
            _failed.Remove(key);
            // Two loads of the same key can both reach this point; only the first inserts a node,
            // which keeps the map and the list one-to-one.
            if (!_memory.ContainsKey(key))
            {
                _memory[key] = _lru.AddFirst((key, image));
                while (_lru.Count > MemoryCap)
                {
                    var evicted = _lru.Last!;
                    _lru.RemoveLast();
                    _memory.Remove(evicted.Value.Key);
                }
            }
        }
        return image;
    }

    private static BitmapSource? Decode(byte[] bytes)
    {
        try
        {
            var img = new BitmapImage();
            img.BeginInit();
            // OnLoad reads the whole stream during EndInit, so the MemoryStream is not needed
            // afterwards.
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.StreamSource = new MemoryStream(bytes);
            img.EndInit();
            // Freezing lets a bitmap decoded on a worker thread be used by the UI thread.
            img.Freeze();
            return img;
        }
        catch (Exception e) when (e is NotSupportedException or FileFormatException or IOException or ArgumentException or InvalidOperationException)
        {
            return null;
        }
    }
}
