using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Garvora.Business.Data;

/// <summary>The transport the business layer moves bytes and API calls through. Bodies are already-serialized JSON
/// text or raw bytes; nothing is serialized here.</summary>
public interface IBusinessTransport
{
    /// <summary>Uploads an object's bytes with the given content type (see <see cref="BusinessEnv"/>'s
    /// <c>ContentTypeOf</c> / <c>SafeExt</c>).</summary>
    Task PutBytesAsync(string bucket, string key, byte[] bytes, string contentType, CancellationToken ct = default);

    /// <summary>Downloads bytes from a full public object URL.</summary>
    Task<byte[]> GetPublicBytesAsync(string url, CancellationToken ct = default);

    /// <summary>Posts an already-serialized JSON body with <paramref name="bearer"/> as the authorization value and
    /// returns the raw response text.</summary>
    Task<string> PostJsonAsync(string url, string json, string bearer, CancellationToken ct = default);

    /// <summary>One API call with the given method: <paramref name="bearer"/> is the raw <c>Authorization</c> header
    /// value and <paramref name="json"/> the body (null = no body). Returns the wire status and the raw body.</summary>
    Task<ApiResponse> SendAsync(HttpMethod method, string url, string? json, string? bearer, CancellationToken ct = default);

    /// <summary>Downloads an object's raw bytes. Not every transport supports this.</summary>
    Task<byte[]> GetBytesAsync(string bucket, string key, CancellationToken ct = default) =>
        throw new NotSupportedException("GetBytesAsync is not supported by this transport");
}

/// <summary>The transport's answer — the status and the raw body text. <see cref="Ok"/> is true for any 2xx status.</summary>
public sealed record ApiResponse(int Status, string Body)
{
    /// <summary>
    /// 3xx counts as not Ok, just like 4xx and 5xx.
    /// </summary>
    public bool Ok => Status is >= 200 and < 300;

    /// <summary>
    /// This is set only through an initializer, not the positional constructor, and defaults to
    /// null. The record's generated equality still compares it, so two responses with the same
    /// status and body but different values here are not equal.
    /// </summary>
    public int? RetryAfterSec { get; init; }
}
