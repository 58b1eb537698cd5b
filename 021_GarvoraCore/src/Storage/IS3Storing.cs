namespace Garvora.Core.Storage;

public interface IS3Storing
{
    /// <summary>
    /// Network read. PeekText reads the cached body for the same bucket and key.
    /// </summary>
    Task<string?> DownloadTextAsync(string bucket, string key, CancellationToken ct = default);
    Task UploadTextAsync(string bucket, string key, string content, CancellationToken ct = default);
    /// <summary>
    /// Network read for a public URL; PeekPublic is its cache-only counterpart.
    /// </summary>
    Task<string?> GetPublicAsync(string url, CancellationToken ct = default);
    /// <summary>
    /// Cache-only authenticated object body: the scoped SWR fresh-within peek over the
    /// authenticated circuit's read cache, keyed by the SAME bucket/key the network read
    /// uses. Null on any miss or stale entry; never a network call.
    /// </summary>
    string? PeekText(string bucket, string key);
    /// <summary>
    /// Cache-only raw public-link body for an already unwrapped URL: the brand-pinned public
    /// circuit's scoped fresh-within peek. Null on any miss or stale entry; never a network or
    /// route-proof side effect.
    /// </summary>
    string? PeekPublic(string url);
}
