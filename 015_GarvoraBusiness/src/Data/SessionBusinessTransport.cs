using System.Text;
using Garvora.Auth.Net;
using Garvora.Auth.Storage;

namespace Garvora.Business.Data;

/// <summary>The program's <see cref="IBusinessTransport"/>: API calls go through 022's <see cref="AuthHttp"/> and
/// bucket objects through the session's <see cref="IStorageGateway"/> (direct S3 on Aws, the brand's gateway on Yc),
/// which <paramref name="storage"/> hands out for the current session.</summary>
public sealed class SessionBusinessTransport(AuthHttp http, Func<IStorageGateway> storage) : IBusinessTransport
{
    public Task PutBytesAsync(string bucket, string key, byte[] bytes, string contentType, CancellationToken ct = default) =>
        storage().PutBytesAsync(bucket, key, bytes, contentType, ct);

    public async Task<byte[]> GetBytesAsync(string bucket, string key, CancellationToken ct = default) =>
        await storage().GetBytesAsync(bucket, key, ct).ConfigureAwait(false)
            ?? throw new FileNotFoundException($"{bucket}/{key} not found");

    public async Task<byte[]> GetPublicBytesAsync(string url, CancellationToken ct = default)
    {
        var reply = await http.GetAsync(url, null, ct).ConfigureAwait(false);
        return reply.IsSuccess ? reply.Body : throw new HttpRequestException($"GET {url}: {reply.Status}", null, (System.Net.HttpStatusCode)reply.Status);
    }

    public async Task<string> PostJsonAsync(string url, string json, string bearer, CancellationToken ct = default)
    {
        var reply = await SendAsync(HttpMethod.Post, url, json, bearer, ct).ConfigureAwait(false);
        return reply.Ok ? reply.Body : throw new HttpRequestException($"POST {url}: {reply.Status}", null, (System.Net.HttpStatusCode)reply.Status);
    }

    /// <summary>The bearer goes out as the raw <c>Authorization</c> value; <c>Retry-After</c> seconds ride along.</summary>
    public async Task<ApiResponse> SendAsync(HttpMethod method, string url, string? json, string? bearer, CancellationToken ct = default)
    {
        var headers = bearer is null ? null : new Dictionary<string, string> { ["Authorization"] = bearer };
        var reply = await http.SendAsync(method, url, json is null ? null : Encoding.UTF8.GetBytes(json),
            json is null ? null : "application/json", null, headers, ct).ConfigureAwait(false);
        return new ApiResponse(reply.Status, reply.Text)
        {
            RetryAfterSec = int.TryParse(reply.Header("Retry-After"), out var s) ? s : null,
        };
    }
}
