using Garvora.Auth.Aws;
using Garvora.Auth.Session;
using Garvora.Core.Storage;
using Garvora.Core.Support;

namespace Garvora.Auth.Storage;

/// <summary>Authed storage gateway.</summary>
public sealed class CloudStorage : IS3Storing, IS3ConditionalStoring
{
    readonly SessionManager _sessions;
    readonly PublicHttpStore _publicStore;

    public CloudStorage(SessionManager sessions, PublicHttpStore publicStore)
    {
        _sessions = sessions;
        _publicStore = publicStore;
    }

    /// <summary>
    /// Authed download. The fetched body is written through to the in-process
    /// cache (<see cref="PublicHttpStore"/>).
    /// </summary>
    public async Task<string> DownloadTextAsync(string bucket, string key, CancellationToken ct = default)
    {
        string body;
        try
        {
            // Storage() is fetched on each call, so every request uses whatever gateway the
            // session currently provides.
            body = await _sessions.Storage().GetTextAsync(bucket, key, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (StorageErrors.IsNotFound(ex))
        {
            // Store-specific missing-object errors are normalized here, so callers check a single
            // not-found type.
            throw GarvoraCoreException.NotFound($"{bucket}/{key}");
        }
        // Written through only after a successful fetch. A miss leaves any cached copy in place.
        _publicStore.WriteThrough(bucket, key, body);
        return body;
    }

    public async Task UploadTextAsync(string bucket, string key, string content, CancellationToken ct = default)
    {
        await _sessions.Storage().PutTextAsync(bucket, key, content, "application/json", ct).ConfigureAwait(false);
        _publicStore.WriteThrough(bucket, key, content);   // never serve stale after an authed overwrite
    }

    public async Task<(string content, string? etag)> DownloadTextWithEtagAsync(
        string bucket, string key, CancellationToken ct = default)
    {
        try
        {
            // This path skips the cache write-through. The etag is returned for a later
            // conditional upload.
            return await _sessions.Storage().GetTextWithEtagAsync(bucket, key, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (StorageErrors.IsNotFound(ex))
        {
            throw GarvoraCoreException.NotFound($"{bucket}/{key}");
        }
    }

    public async Task<bool> UploadTextConditionalAsync(
        string bucket, string key, string content, string? etag, CancellationToken ct = default)
    {
        // Conditional writes live on the direct S3 client. Without one, degrade
        // to a plain upload and report the weaker guarantee.
        if (_sessions.Storage() is not S3DirectStorage direct)
        {
            await UploadTextAsync(bucket, key, content, ct).ConfigureAwait(false);
            return false;
        }
        try
        {
            // A null etag turns the write into create-only, which fails if the object already
            // exists. Otherwise it succeeds only while the stored etag still matches.
            await direct.Client.PutTextConditionalAsync(bucket, key, content, "application/json", etag,
                ifAbsent: etag == null, ct).ConfigureAwait(false);
        }
        catch (S3WriteError e) when (e.Status == 412)
        {
            // A 412 means another writer changed or created the object first. The cache is not
            // updated on this path.
            throw new S3PreconditionFailedException(key);
        }
        _publicStore.WriteThrough(bucket, key, content);
        return true;
    }

    public Task<string> GetPublicAsync(string url, CancellationToken ct = default) => _publicStore.GetPublicAsync(url, ct);

    public string? PeekText(string bucket, string key) => _publicStore.PeekText(bucket, key);

    public string? PeekPublic(string url) => _publicStore.PeekPublic(url);
}

public sealed class StorageNotFoundException : IOException { public string Bucket { get; } = ""; public string Key { get; } = ""; }
public sealed class StorageUnsupportedException : IOException { public StorageUnsupportedException(string message) : base(message) { } }

/// <summary>
/// The courier refused to take a position. Carries the JSON <c>error.code</c>
/// from the envelope, which a bare status code cannot convey.
/// </summary>
public sealed class CourierPositionRejectedException : IOException
{
    public CourierPositionRejectedException(string code, int httpStatus, string message)
        : base(message) { Code = code; HttpStatus = httpStatus; }

    public string Code { get; }
    public int HttpStatus { get; }

    /// <summary>False for refusals of the single position (stale, malformed, too large); true otherwise.</summary>
    public bool StopsPublication => Code is not ("stale_fix" or "bad_request" or "too_large");
}

/// <summary>
/// Classifies a missing object: the normalized <see cref="StorageNotFoundException"/>,
/// or an S3 failure with status 404 or code <c>NoSuchKey</c>.
/// </summary>
public static class StorageErrors
{
    /// <summary>
    /// Checked by status and by code separately, because either one alone marks the object as
    /// missing.
    /// </summary>
    public static bool IsNotFound(Exception e) => e switch
    {
        StorageNotFoundException => true,
        S3WriteError { Status: 404 } => true,
        S3WriteError { Code: "NoSuchKey" } => true,
        _ => false,
    };
}

public sealed class S3DirectStorage : IStorageGateway
{
    public S3DirectStorage(S3Client s3) => Client = s3;
    public S3Client Client { get; }
    public Task<string> GetTextAsync(string bucket, string key, CancellationToken ct = default) => Client.GetTextAsync(bucket, key, ct);
    public Task<byte[]> GetBytesAsync(string bucket, string key, CancellationToken ct = default) => Client.GetBytesAsync(bucket, key, ct);
    public Task PutTextAsync(string bucket, string key, string content, string contentType = "application/json", CancellationToken ct = default) => Client.PutTextAsync(bucket, key, content, contentType, ct);
    public Task PutBytesAsync(string bucket, string key, byte[] bytes, string contentType, CancellationToken ct = default) => Client.PutBytesAsync(bucket, key, bytes, contentType, ct);
}
