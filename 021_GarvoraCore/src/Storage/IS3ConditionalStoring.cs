namespace Garvora.Core.Storage;

/// <summary>Authenticated compare-and-set object access used by coordinated local state.</summary>
public interface IS3ConditionalStoring
{
    Task<(string Text, string Etag)> DownloadTextWithEtagAsync(string bucket, string key, CancellationToken ct = default);
    /// <summary>
    /// etag is the value read earlier; the bool reports whether the write was accepted.
    /// </summary>
    Task<bool> UploadTextConditionalAsync(string bucket, string key, string content, string? etag, CancellationToken ct = default);
}
