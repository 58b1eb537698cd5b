namespace Garvora.Auth.Storage;

/// <summary>
/// Object storage reads and writes by bucket and key.
/// </summary>
public interface IStorageGateway
{
    /// <summary>
    /// Decodes the object's bytes as text.
    /// </summary>
    Task<string> GetTextAsync(string bucket, string key, CancellationToken ct = default);
    Task<byte[]> GetBytesAsync(string bucket, string key, CancellationToken ct = default);
    /// <summary>
    /// Content type defaults to JSON.
    /// </summary>
    Task PutTextAsync(string bucket, string key, string content, string contentType = "application/json", CancellationToken ct = default);
    /// <summary>
    /// Content type is required for raw bytes.
    /// </summary>
    Task PutBytesAsync(string bucket, string key, byte[] bytes, string contentType, CancellationToken ct = default);
}
