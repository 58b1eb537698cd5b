/*
 * Adapts S3Client to IStorageGateway by passing every get and put straight through, so the
 * session's own credentials reach S3. The client is exposed so that callers who type-test for this
 * gateway can call client-only operations such as ETag reads.
 */
using System.Threading;
using System.Threading.Tasks;
using Garvora.Auth.Aws;

namespace Garvora.Auth.Storage;

/// <summary>
/// Direct gateway backed by <see cref="S3Client"/>: the session's AWS
/// credentials hit S3 themselves; no API authorizes.
/// </summary>
public sealed class S3DirectStorage : IStorageGateway
{
    public S3Client Client { get; }

    public S3DirectStorage(S3Client s3) => Client = s3;

    public Task<string> GetTextAsync(string bucket, string key, CancellationToken ct = default)
        => Client.GetTextAsync(bucket, key, ct);

    public Task<byte[]> GetBytesAsync(string bucket, string key, CancellationToken ct = default)
        => Client.GetBytesAsync(bucket, key, ct);

    /// <summary>
    /// When callers omit the content type, text puts default to JSON.
    /// </summary>
    public Task PutTextAsync(string bucket, string key, string content,
        string contentType = "application/json", CancellationToken ct = default)
        => Client.PutTextAsync(bucket, key, content, contentType, ct);

    public Task PutBytesAsync(string bucket, string key, byte[] bytes,
        string contentType, CancellationToken ct = default)
        => Client.PutBytesAsync(bucket, key, bytes, contentType, ct);
}
