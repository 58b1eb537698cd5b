using System.Diagnostics;
using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Auth.Net;
using Garvora.Core.Config;
using Garvora.Core.Storage;

namespace Garvora.Auth.Yc;

/// <summary>
/// Объектное хранилище бренда на YC (ADR-030/032/035): GET/PUT — presigned URL от garvora-backend
/// (<c>POST /storage/presign</c>), скачивание/загрузка идёт с S3-хоста ПРЯМО по URL — access-токен
/// в него не попадает.
/// </summary>
public sealed class YcStorage
{
    private readonly Func<CancellationToken, Task<string?>> _accessToken;
    private readonly AuthHttp _http;
    private readonly string _base;
    private readonly Func<long> _nowMs;

    public YcStorage(BrandInfo brand, Func<CancellationToken, Task<string?>> accessToken,
        AuthHttp http, string? baseUrl = null, Func<long>? nowMs = null, Action<string>? trace = null)
    {
        _accessToken = accessToken;
        _http = http;
        _base = (baseUrl ?? brand.ApiBase).TrimEnd('/');
        // TickCount64 is milliseconds since system start, so cache expiry does not move when the
        // wall clock is changed. Inject nowMs to control time.
        _nowMs = nowMs ?? (() => Environment.TickCount64);
        _trace = trace;
    }

    /// <summary>
    /// Presigned-URL операции над объектом бренда в YC.
    /// </summary>
    public async Task<string> PresignAsync(
        string method, string path, string? contentType = null,
        int expiresInSec = 0, CancellationToken ct = default)
    {
        // Throws when there is no access token. Nothing is sent without one.
        var token = await _accessToken(ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException("YcStorage: нет access-токена — сессия не активна");
        return (await PresignWithAsync(token, method, path, contentType, expiresInSec, ct).ConfigureAwait(false)).Url;
    }

    /// <summary>
    /// presign на известный токен, URL + serverExpiresIn.
    /// </summary>
    private async Task<(string Url, int ExpiresInSec)> PresignWithAsync(
        string token, string method, string path, string? contentType,
        int expiresInSec, CancellationToken ct)
    {
        // The method is lower-cased, so "GET" and "get" produce the same request body.
        var body = new JsonObject { ["method"] = method.ToLowerInvariant(), ["path"] = path };
        // Порядок полей: method → path → contentType? → expiresIn?.
        if (!string.IsNullOrWhiteSpace(contentType)) body["contentType"] = contentType!;
        // Zero or a negative value omits expiresIn, which leaves the URL lifetime to the server.
        if (expiresInSec > 0) body["expiresIn"] = expiresInSec;
        var reply = await _http.PostJsonAsync(_base + "/storage/presign", body, token, ct).ConfigureAwait(false);
        if (!reply.IsSuccess) throw YcAuthException.Parse(reply.Status, reply.Text);
        var url = JsonRead.NonBlank(reply.Json, "url")
            ?? throw new YcAuthException("invalid_response", "presign без url", reply.Status);
        // If the server's expiresIn is missing or not an integer, it becomes 0. CacheMs then
        // returns null, so the URL is used once and not cached.
        var serverExp = int.TryParse(JsonRead.Str(reply.Json, "expiresIn"),
            NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;
        return (url, serverExp);
    }

    // ADR-044: presigned GET-URL кэшируется по (access-токен × путь) до истечения срока.
    // В кэше хранится только GET URL.
    internal const int PresignCacheLimit = 256;

    private readonly object _cacheLock = new();
    /// <summary>
    /// The key includes the access token, so after the token changes, URLs presigned under the old
    /// token are never served again.
    /// </summary>
    private readonly Dictionary<(string Token, string Path), (string Url, long ExpiresAtMs)> _getUrls = new();

    /// <summary>
    /// GET URL с кэшем.
    /// </summary>
    private async Task<(string Url, bool Cached)> GetUrlAsync(string path, CancellationToken ct)
    {
        var token = await _accessToken(ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException("YcStorage: нет access-токена — сессия не активна");
        var now = _nowMs();
        // The lock covers only dictionary access and the presign call runs outside it. Two
        // concurrent misses on one path can both presign, and the later write wins.
        lock (_cacheLock)
            if (_getUrls.TryGetValue((token, path), out var tuple) && tuple.ExpiresAtMs > now)
                return (tuple.Url, true);
        var (url, serverExpiresIn) = await PresignWithAsync(token, "get", path, null, 0, ct).ConfigureAwait(false);
        // Examples: expiresIn 3600 gives a margin of max(60, 360) = 360 and a TTL of 3,240,000 ms.
        // 300 gives a margin of 60 and 240,000 ms. Anything below 120 returns null.
        var cacheMs = CacheMs(serverExpiresIn);
        if (cacheMs is long ttl)
            lock (_cacheLock)
            {
                if (_getUrls.Count >= PresignCacheLimit) Prune(now);
                // Expiry counts from `now`, which is read before the presign request, so the
                // request's duration is taken off the cached lifetime.
                _getUrls[(token, path)] = (url, now + ttl);
            }
        return (url, false);
    }

    /// <summary>
    /// Срок жизни кэша относительно серверного expiresIn: минус запас ~10% (≥60 с).
    /// При expiresIn меньше 120 с URL не кэшируется вовсе (null).
    /// </summary>
    internal static long? CacheMs(int expiresInSec)
    {
        if (expiresInSec < 120) return null;
        var margin = Math.Max(60, expiresInSec / 10);
        return (expiresInSec - margin) * 1000L;
    }

    /// Диагностика: GET дольше порога попадает в trace.
    internal const long SlowGetMs = 300;
    private readonly Action<string>? _trace;
    private static long Ms(long from, long to) => (long)Stopwatch.GetElapsedTime(from, to).TotalMilliseconds;

    /// <summary>
    /// Удаляет истёкшие записи; если лимит всё ещё достигнут — очищает кэш целиком.
    /// </summary>
    private void Prune(long now)
    {
        foreach (var dead in _getUrls.Where(kv => kv.Value.ExpiresAtMs <= now).Select(kv => kv.Key).ToList())
            _getUrls.Remove(dead);
        // If all 256 entries are still live, the whole cache is dropped instead of evicting one
        // entry.
        if (_getUrls.Count >= PresignCacheLimit) _getUrls.Clear();
    }

    /// <summary>
    /// Отбрасывает кэш по пути (после 400/403 по кэшированному URL).
    /// </summary>
    private void Forget(string path)
    {
        lock (_cacheLock)
            foreach (var key in _getUrls.Keys.Where(k => k.Path == path).ToList())
                _getUrls.Remove(key);
    }

    public void ForgetPresigned()
    {
        lock (_cacheLock) _getUrls.Clear();
    }

    /// <summary>
    /// GET объекта бренда; <c>null</c>, если объекта нет. На 400/403 по кэшированному presigned-URL —
    /// один повтор с новым URL (ADR-035).
    /// </summary>
    public async Task<byte[]?> GetObjectAsync(string path, CancellationToken ct = default)
    {
        var t0 = Stopwatch.GetTimestamp();
        var (url, cached) = await GetUrlAsync(path, ct).ConfigureAwait(false);
        var t1 = Stopwatch.GetTimestamp();
        // The GET goes straight to the presigned URL with Cache-Control: no-cache. No access token
        // is attached.
        var reply = await _http.SendAsync(HttpMethod.Get, url, null, null, null, NoCache, ct, null, true).ConfigureAwait(false);
        // 400/403 по кэшированному URL: кэш по пути сбрасывается, один повтор с новым URL.
        var retried = false;
        // Only a cached URL earns a retry, and only once. A freshly presigned URL that gets
        // 400/403 fails straight away.
        if (cached && reply.Status is 400 or 403)
        {
            retried = true;
            // Removes the path's entries for every token, not just the current one.
            Forget(path);
            // With the path forgotten, this normally presigns a new URL. Its `cached` flag is
            // ignored.
            url = (await GetUrlAsync(path, ct).ConfigureAwait(false)).Url;
            reply = await _http.SendAsync(HttpMethod.Get, url, null, null, null, NoCache, ct, null, true).ConfigureAwait(false);
        }
        // t2 comes after any retry, so getMs includes both GETs and the second presign.
        var t2 = Stopwatch.GetTimestamp();
        // Трасс только для медленного GET; на быстром пути строка не собирается.
        if (_trace is not null && Ms(t0, t2) >= SlowGetMs)
            try
            {
                _trace($"yc.storage slow-get path={path} presign={(cached ? "cached" : "new")} "
                    + $"presignMs={Ms(t0, t1)} getMs={Ms(t1, t2)} "
                    + $"status={reply.Status} http={reply.HttpVersion?.ToString() ?? "-"} retried={(retried ? 1 : 0)}");
            }
            catch (Exception) { }
        if (reply.IsSuccess) return reply.Body;
        // Only a 404 maps to null. Every other failure, including 400/403 after the retry, throws
        // with the S3 XML <Code> from the body, which may be null.
        if (reply.Status == 404) return null;
        throw new S3WriteError(reply.Status, S3ErrorXml.Code(reply.Text), "YcStorage GET " + path);
    }

    /// <summary>Текст объекта (UTF-8), <c>null</c> если ключ отсутствует.</summary>
    public async Task<string?> GetTextAsync(string path, CancellationToken ct = default)
    {
        var bytes = await GetObjectAsync(path, ct).ConfigureAwait(false);
        return bytes is null ? null : System.Text.Encoding.UTF8.GetString(bytes);
    }

    /// <summary>
    /// PUT тела в объект бренда по presigned-URL.
    /// </summary>
    public async Task PutObjectAsync(string path, byte[] bytes,
        string contentType = "application/octet-stream", CancellationToken ct = default)
    {
        // PUT URLs are never cached. Each call presigns again and carries the content type that
        // the upload must match.
        var url = await PresignAsync("put", path, contentType: contentType, ct: ct).ConfigureAwait(false);
        var reply = await _http.SendAsync(HttpMethod.Put, url, bytes, contentType, ct: ct).ConfigureAwait(false);
        if (!reply.IsSuccess) throw new S3WriteError(reply.Status, S3ErrorXml.Code(reply.Text), "YcStorage PUT " + path);
    }

    public Task PutTextAsync(string path, string content,
        string contentType = "application/json", CancellationToken ct = default)
        => PutObjectAsync(path, System.Text.Encoding.UTF8.GetBytes(content), contentType, ct);

    private static readonly Dictionary<string, string> NoCache = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Cache-Control"] = "no-cache",
    };
}

/// <summary>Разбор <c>&lt;Code&gt;</c> S3-XML-ошибки из тела ответа (ADR-035).</summary>
internal static class S3ErrorXml
{
    public static string? Code(string? xml) => Garvora.Auth.Aws.S3Client.XmlElement("Code", xml);
}
