/*
 * Reads and writes storage objects through presigned URLs issued by the gateway. Every get or put
 * first calls PresignAsync, which posts the method, path and optional content type and lifetime to
 * /storage/presign using the current access token. The object request then goes straight to the
 * returned URL. The text helpers wrap the byte methods with UTF-8, and S3ErrorXml pulls the Code
 * element from a failed object reply for S3WriteError.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using Garvora.Auth.Aws;
using Garvora.Core.Config;
using Garvora.Core.Storage;


namespace Garvora.Auth.Yc;

/// <summary>
/// Storage-примитив: POST /storage/presign + presigned GET/PUT.
/// </summary>
public sealed class YcStorage
{
    private readonly Func<CancellationToken, Task<string?>> _accessToken;
    private readonly Net.AuthHttp _http;
    private readonly string _base;

    public YcStorage(BrandInfo brand, Func<CancellationToken, Task<string?>> accessToken,
        Net.AuthHttp http, string? baseUrl = null)
    {
        _accessToken = accessToken;
        _http = http;
        _base = (baseUrl ?? brand.ApiBase).TrimEnd('/');
    }

    public async Task<string> PresignAsync(string method, string path, string? contentType = null,
        int expiresInSec = 0, CancellationToken ct = default)
    {
        var access = await _accessToken(ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException("YcStorage: нет access-токена — сессия не активна");
        // The method is lowercased, so "PUT" and "put" presign alike. contentType is sent only
        // when non-blank and expiresIn only when positive, so the default 0 omits it.
        var payload = new JsonObject { ["method"] = method.ToLowerInvariant(), ["path"] = path };
        if (!string.IsNullOrWhiteSpace(contentType)) payload["contentType"] = contentType;
        if (expiresInSec > 0) payload["expiresIn"] = expiresInSec;
        var reply = await _http.PostJsonAsync($"{_base}/storage/presign", payload, access, ct, null)
            .ConfigureAwait(false);
        // Gateway errors are turned into a YcAuthException built from the status and raw text; a
        // successful reply without a url also throws.
        if (!reply.IsSuccess) throw YcAuthException.Parse(reply.Status, reply.Text, null);
        return Net.JsonRead.NonBlank(reply.Json, "url")
            ?? throw new YcAuthException("invalid_response", "presign без url", reply.Status);
    }

    public async Task<byte[]?> GetObjectAsync(string path, CancellationToken ct = default)
    {
        var url = await PresignAsync("get", path, null, ct: ct).ConfigureAwait(false);
        var reply = await _http.GetAsync(url, null, ct).ConfigureAwait(false);
        if (reply.IsSuccess) return reply.Body;
        // A 404 returns null instead of throwing, unlike YcOrdersIngest.GetAsync; other failures
        // throw S3WriteError carrying the XML error code.
        if (reply.Status == 404) return null;
        throw new S3WriteError(reply.Status, S3ErrorXml.Code(reply.Text), $"YcStorage GET {path}");
    }

    public async Task<string?> GetTextAsync(string path, CancellationToken ct = default)
        => await GetObjectAsync(path, ct).ConfigureAwait(false) is { } b ? Encoding.UTF8.GetString(b) : null;

    public async Task PutObjectAsync(string path, byte[] bytes,
        string contentType = "application/octet-stream", CancellationToken ct = default)
    {
        var url = await PresignAsync("put", path, contentType, ct: ct).ConfigureAwait(false);
        var reply = await _http.SendAsync(HttpMethod.Put, url, bytes, contentType, null, null, ct)
            .ConfigureAwait(false);
        if (!reply.IsSuccess) throw new S3WriteError(reply.Status, S3ErrorXml.Code(reply.Text), $"YcStorage PUT {path}");
    }

    public Task PutTextAsync(string path, string content, string contentType = "application/json",
        CancellationToken ct = default) => PutObjectAsync(path, Encoding.UTF8.GetBytes(content), contentType, ct);
}

internal static class S3ErrorXml
{
    public static string? Code(string xml) => S3Client.XmlElement("Code", xml);
}
