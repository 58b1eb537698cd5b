/*
 * Reads and writes text objects through whatever storage gateway the session currently provides,
 * and copies each successful read or write into the public store's local cache. Not-found errors
 * from the gateway become a core not-found exception naming bucket/key. The ETag read and the
 * conditional write need the direct S3 gateway and fall back to plain calls on any other gateway.
 * Public URL reads go to the order canon reader when one was supplied and the URL matches the
 * brand's orders base; otherwise they go to the public store. The peek methods read only the local
 * cache.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Auth.Session;
using Garvora.Core.Storage;
using Garvora.Core.Support;

namespace Garvora.Auth.Storage;

/// <summary>
/// Authenticated cloud storage over the S3 gateway, with a best-effort
/// local read-through cache keyed by bucket/key.
/// </summary>
public sealed class CloudStorage : IS3Storing, IS3ConditionalStoring
{
    readonly SessionManager _sessions;
    readonly PublicHttpStore _publicStore;
    readonly global::Garvora.Auth.Orders.OrderCanonRead? _orderCanon;

    public CloudStorage(SessionManager sessions, PublicHttpStore publicStore,
        global::Garvora.Auth.Orders.OrderCanonRead? orderCanon = null)
    {
        _sessions = sessions;
        _publicStore = publicStore;
        _orderCanon = orderCanon;
    }

    /// <summary>
    /// The cache is written only after a successful fetch, so a missing key never leaves an entry
    /// behind.
    /// </summary>
    public async Task<string> DownloadTextAsync(string bucket, string key, CancellationToken ct = default)
    {
        string body;
        try
        {
            body = await _sessions.Storage().GetTextAsync(bucket, key, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (StorageErrors.IsNotFound(ex))
        {
            throw GarvoraCoreException.NotFound(bucket + "/" + key);
        }
        _publicStore.WriteThrough(bucket, key, body);
        return body;
    }

    public async Task UploadTextAsync(string bucket, string key, string content, CancellationToken ct = default)
    {
        await _sessions.Storage().PutTextAsync(bucket, key, content,
            contentType: "application/json", ct: ct).ConfigureAwait(false);
        _publicStore.WriteThrough(bucket, key, content);
    }

    /// <summary>
    /// The gateway is looked up again on every call rather than held, so each operation uses
    /// whatever gateway the session has at that moment.
    /// </summary>
    public async Task<(string Text, string Etag)> DownloadTextWithEtagAsync(
        string bucket, string key, CancellationToken ct = default)
    {
        // ETag capture requires the underlying S3DirectStorage; with an
        // API-gated gateway we fall back to content-only.
        if (_sessions.Storage() is S3DirectStorage direct)
        {
            try
            {
                var obj = await direct.Client.GetTextWithEtagAsync(bucket, key, ct).ConfigureAwait(false);
                _publicStore.WriteThrough(bucket, key, obj.Text);
                return (obj.Text, obj.Etag);
            }
            catch (Exception ex) when (StorageErrors.IsNotFound(ex))
            {
                throw GarvoraCoreException.NotFound(bucket + "/" + key);
            }
        }
        var body = await DownloadTextAsync(bucket, key, ct).ConfigureAwait(false);
        return (body, null);
    }

    public async Task<bool> UploadTextConditionalAsync(
        string bucket, string key, string content, string? etag,
        CancellationToken ct = default)
    {
        // On a non-direct gateway the write goes through unconditionally, and false tells the
        // caller that no ETag check was applied.
        if (_sessions.Storage() is not S3DirectStorage direct)
        {
            await UploadTextAsync(bucket, key, content, ct).ConfigureAwait(false);
            return false;
        }
        try
        {
            // ifNoneMatch is true exactly when etag is null, which in S3 terms allows the write
            // only if the key does not exist yet. A 412 response becomes
            // S3PreconditionFailedException, and any other write error propagates before caching.
            await direct.Client.PutTextConditionalAsync(bucket, key, content,
                "application/json", etag, ifNoneMatch: etag is null, ct: ct)
                .ConfigureAwait(false);
        }
        catch (S3WriteError ex) when (ex.Status == 412)
        {
            throw new S3PreconditionFailedException(key);
        }
        _publicStore.WriteThrough(bucket, key, content);
        return true;
    }

    public async Task<string> GetPublicAsync(string url, CancellationToken ct = default)
    {
        // Because of the short-circuit, the brand is fetched only when an order canon reader was
        // supplied.
        if (_orderCanon is not null
            && global::Garvora.Auth.Orders.OrderCanonRead.TryParseCanonUrl(
                (await _sessions.BrandAsync(ct).ConfigureAwait(false)).OrdersPublicBase,
                url, out var bucket, out var canonKey))
        {
            var text = await _orderCanon.ReadAsync(url, bucket, canonKey, ct)
                .ConfigureAwait(false);
            // Empty text is returned to the caller but is not cached.
            if (text.Length > 0) _publicStore.WriteThroughPublic(url, text);
            return text;
        }
        return await _publicStore.GetPublicAsync(url, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// These come from the cache alone and never reach the gateway.
    /// </summary>
    public string? PeekText(string bucket, string key) => _publicStore.PeekText(bucket, key);

    public string? PeekPublic(string url) => _publicStore.PeekPublic(url);
}
