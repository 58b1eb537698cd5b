using Garvora.Core.Cache;
using Garvora.Core.Net;
using Garvora.Core.Support;

namespace Garvora.Core.Storage;

/// <summary>
/// A cache-backed boundary over public HTTP reads. Public reads are cached by URL; stored keys are cached at
/// <c>bucket/key</c>, so <see cref="PeekText"/> and <see cref="WriteThrough"/> share one entry for the same key.
/// </summary>
public sealed class PublicHttpStore
{
    private readonly GarvoraHttpClient _http;
    public SwrCache Cache { get; }
    public PublicHttpStore(GarvoraHttpClient http, SwrCache cache) { _http = http; Cache = cache; }

    /// <summary>
    /// Bucket "docs" with key "a/b.txt" gives "docs/a/b.txt"; a URL never collides with this form
    /// unless it is identical.
    /// </summary>
    public static string CacheKey(string bucket, string key) => bucket + "/" + key;

    /// <summary>Cached text without network — for cold-open rendering.</summary>
    public string? PeekText(string bucket, string key) => Cache.Peek(CacheKey(bucket, key));

    /// <summary>
    /// Public entries are keyed by the full URL, as in GetPublicAsync.
    /// </summary>
    public string? PeekPublic(string url) => Cache.Peek(url);

    /// <summary>A public read; a non-empty body is cached by URL, a failure leaves any cached entry untouched.</summary>
    public async Task<string> GetPublicAsync(string url, CancellationToken ct = default)
    {
        // No extra headers and no body; only the status decides success.
        var r = await _http.GetAsync(url, null, null, ct).ConfigureAwait(false);
        if (!r.IsSuccess) throw GarvoraCoreException.Http(url, r.StatusCode);
        var text = r.Text;
        // An empty body is returned but not cached, so it never replaces a previously cached
        // non-empty body.
        if (text.Length > 0) Cache.Put(url, text);
        return text;
    }

    /// <summary>After a successful write the cache must not serve the stale body.</summary>
    public void WriteThrough(string bucket, string key, string content) => Cache.Put(CacheKey(bucket, key), content);
    /// <summary>
    /// Use this after a public write so PeekPublic and later reads keyed by the same URL see the
    /// new body.
    /// </summary>
    public void WriteThroughPublic(string url, string content) => Cache.Put(url, content);
}
