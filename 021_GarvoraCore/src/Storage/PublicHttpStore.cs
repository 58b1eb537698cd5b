using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Core.Cache;
using Garvora.Core.Net;
using Garvora.Core.Support;

namespace Garvora.Core.Storage;

/// <summary>
/// S3's answer to a write made <c>If-Match</c> with an ETag that no longer matches.
/// </summary>
public sealed class S3PreconditionFailedException : IOException
{
    public S3PreconditionFailedException(string key)
        : base($"Precondition failed: {key}") { }
}

/// <summary>
/// Reads of public objects over plain HTTP, kept in the SWR cache.
/// </summary>
/// <remarks>
/// <para>
/// <b>No signing, and no key</b>. Storage credentials nowhere near it.
/// </para>
/// </remarks>
public sealed class PublicHttpStore
{
    private readonly GarvoraHttpClient _http;

    public PublicHttpStore(GarvoraHttpClient http, SwrCache cache)
    {
        _http = http;
        Cache = cache;
    }

    public SwrCache Cache { get; }

    public static string CacheKey(string bucket, string key)
    {
        // Bucket and key are joined unescaped, e.g. ("media", "a/b.json") gives "media/a/b.json".
        // URL reads use the URL itself as the key in the same cache.
        return $"{bucket}/{key}";
    }

    /// <summary>The cached text of <paramref name="key"/> in <paramref name="bucket"/>, without fetching.</summary>
    public string PeekText(string bucket, string key) => Cache.Peek(CacheKey(bucket, key));

    /// <summary>The cached text of <paramref name="url"/>, without fetching.</summary>
    public string PeekPublic(string url) => Cache.Peek(url);

    /// <summary>
    /// Fetches <paramref name="url"/> and reads the body as text, writing a
    /// non-empty body through to <see cref="Cache"/>.
    /// </summary>
    public async Task<string> GetPublicAsync(string url, CancellationToken ct = default)
    {
        var response = await _http.GetAsync(url, null, null, ct)
            .ConfigureAwait(false);
        if (!response.IsSuccess)
        {
            // Throwing before any Put leaves the previously cached body in place for readers.
            throw GarvoraCoreException.Http(url, response.StatusCode, null, "GET");
        }
        var body = response.Text;
        // An empty body is returned but never cached, so it cannot overwrite the
        // last good body.
        if (body.Length > 0)
        {
            Cache.Put(url, body);
        }
        return body;
    }

    // The SWR write-throughs.
    public void WriteThrough(string bucket, string key, string content) =>
        Cache.Put(CacheKey(bucket, key), content);

    /// <summary>
    /// Keyed by the raw URL, matching GetPublicAsync and PeekPublic, so all three must see the
    /// identical string.
    /// </summary>
    public void WriteThroughPublic(string url, string content) => Cache.Put(url, content);
}
