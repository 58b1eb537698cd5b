/*
 * Declares text and byte reads and writes by bucket and key; reads may return null, and text
 * writes default to application/json.
 */
namespace Garvora.Auth.Storage;

public interface IStorageGateway
{
    Task<string?> GetTextAsync(string bucket, string key, CancellationToken ct = default);
    Task<byte[]?> GetBytesAsync(string bucket, string key, CancellationToken ct = default);
    Task PutTextAsync(string bucket, string key, string content, string contentType = "application/json", CancellationToken ct = default);
    Task PutBytesAsync(string bucket, string key, byte[] bytes, string contentType, CancellationToken ct = default);
}
