/*
 * Sends HTTP requests for the auth client and turns each response into an AuthReply holding the
 * status, body bytes and merged headers. Each request has its own time limit, enforced by a linked
 * cancellation source rather than by the HttpClient. The Date header of every response feeds the
 * shared SkewedClock, and Responded fires after that. The static helpers sort exceptions into
 * network failures and into ones where the request may have reached the server. JsonRead pulls
 * loosely typed fields out of server JSON and returns null when a key is missing or has the wrong
 * shape.
 */
namespace Garvora.Auth.Net;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

public sealed class AuthHttp
{
    /// <summary>
    /// The HttpClient's own Timeout still applies, so with a client passed in, whichever limit is
    /// shorter ends the request.
    /// </summary>
    private readonly HttpClient _http;
    public SkewedClock Clock { get; }
    public TimeSpan Timeout { get; }

    // Таймаут — НАШ, на каждый запрос: _http создаётся с бесконечным таймаутом,
    // а потолок задаётся через CancellationTokenSource.
    public AuthHttp(HttpClient http, SkewedClock clock, TimeSpan? timeout = null)
    {
        _http = http;
        Clock = clock;
        Timeout = timeout ?? TimeSpan.FromSeconds(30);
    }

    public static AuthHttp CreateDefault(SkewedClock? clock = null)
    {
        var handler = new SocketsHttpHandler
        {
            ConnectTimeout          = TimeSpan.FromSeconds(15),  // не висим в рукопожатии
            PooledConnectionLifetime= TimeSpan.FromMinutes(5),
            AutomaticDecompression  = DecompressionMethods.All
        };
        // An infinite client timeout stops HttpClient's default 100-second limit from cutting off
        // a longer per-call budget.
        return new AuthHttp(new HttpClient(handler) { Timeout = System.Threading.Timeout.InfiniteTimeSpan },
                            clock ?? new SkewedClock());
    }

    /// <summary>Raised on every response that arrives, whatever its status.</summary>
    public event Action? Responded;

    public Task<AuthReply> GetAsync(string url, string? token = null, CancellationToken ct = default,
        TimeSpan? timeout = null)
        => SendAsync(HttpMethod.Get, url, null, null, token, null, ct, timeout);

    /// <summary>
    /// No timeout argument is passed here, so POSTs always use the instance Timeout.
    /// </summary>
    public Task<AuthReply> PostJsonAsync(string url, JsonNode payload, string? token = null,
        CancellationToken ct = default, IReadOnlyDictionary<string, string>? headers = null)
        => SendAsync(HttpMethod.Post, url, Encoding.UTF8.GetBytes(payload.ToJsonString()),
                     "application/json", token, headers, ct);

    // timeout — свой бюджет на запрос; без него действует Timeout по умолчанию.
    // preferHttp2 asks for HTTP/2 and accepts a lower version.
    public async Task<AuthReply> SendAsync(HttpMethod method, string url, byte[]? body, string? contentType,
        string? accessToken = null, IReadOnlyDictionary<string, string>? headers = null, CancellationToken ct = default,
        TimeSpan? timeout = null, bool preferHttp2 = false)
    {
        using var request = new HttpRequestMessage(method, url);
        if (preferHttp2)
        {
            request.Version = HttpVersion.Version20;
            // The server may negotiate down to HTTP/1.1, and the version actually used is reported
            // in AuthReply.HttpVersion.
            request.VersionPolicy = HttpVersionPolicy.RequestVersionOrLower;
        }
        if (body != null)
        {
            request.Content = new ByteArrayContent(body);
            if (contentType != null)
                request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
        }
        // A null or empty token sends no Authorization header.
        if (!string.IsNullOrEmpty(accessToken))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        if (headers != null)
        {
            foreach (var (k, v) in headers)
            {
                // Content-Type на контенте, остальные — TryAdd с фолбэком: заголовок может быть content-only
                // (Expires, Last-Modified, Allow…) — на request.Headers его не примешь, тихо выкинулся бы.
                if (k.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                {
                    // A Content-Type passed in headers overrides the contentType argument. With no
                    // body, it is dropped, because there is no content to carry it.
                    if (request.Content != null)
                        request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(v);
                }
                else if (!request.Headers.TryAddWithoutValidation(k, v))
                    request.Content?.Headers.TryAddWithoutValidation(k, v);
            }
        }

        // Linking lets either the caller's token or the timer cancel, and the same token also
        // bounds the body read below.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout ?? Timeout);
        HttpResponseMessage response;
        // The when-filter lets a caller's own cancellation propagate unchanged, so only the timer
        // firing becomes a TimeoutException.
        try
        {
            // ResponseContentRead buffers the whole body before returning, so slow bodies count
            // against the same budget.
            response = await _http.SendAsync(request, HttpCompletionOption.ResponseContentRead, cts.Token)
                                  .ConfigureAwait(false);
        }
        catch (OperationCanceledException e) when (!ct.IsCancellationRequested)
        {
            // Не отмена вызывающим: сервер/сеть не ответили за лимит.
            throw new TimeoutException($"{method} {Trim(url)}: нет ответа за {(timeout ?? Timeout).TotalSeconds:0} с", e);
        }
        using (response)
        {
            var bytes = await response.Content.ReadAsByteArrayAsync(cts.Token).ConfigureAwait(false);
            // Multi-valued headers are comma-joined. Content headers are copied second, so they
            // overwrite a same-named response header.
            var hdrs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var h in response.Headers) hdrs[h.Key] = string.Join(",", h.Value);
            foreach (var h in response.Content.Headers) hdrs[h.Key] = string.Join(",", h.Value);

            // A missing Date header gives null, which the clock ignores.
            Clock.LearnFromDateHeader(hdrs.GetValueOrDefault("Date"));
            Responded?.Invoke();
            // Error statuses are returned as replies, not thrown; only transport failures,
            // timeouts and cancellation raise exceptions.
            return new AuthReply((int)response.StatusCode, bytes, hdrs) { HttpVersion = response.Version };
        }
    }

    // Сетевой сбой (в отличие от ответа сервера).
    public static bool IsNetwork(Exception e) => e is HttpRequestException or TimeoutException
                                               or IOException or System.Net.Sockets.SocketException;

    // true = запрос мог дойти до сервера.
    // false = запрос НАВЕРНЯКА не дошёл (DNS/соединение не установлено).
    public static bool MayHaveReachedServer(Exception e) => e switch
    {
        HttpRequestException { HttpRequestError: HttpRequestError.NameResolutionError or HttpRequestError.ConnectionError } => false,
        HttpRequestException { InnerException: System.Net.Sockets.SocketException }                                        => false,
        System.Net.Sockets.SocketException                                                                                  => false,
        _                                                                                                                   => true,
    };

    // query-строка может нести ключи; в текст ошибки — только часть до ?.
    private static string Trim(string url)
    {
        // For example, "/token?code=abc" becomes "/token".
        var i = url.IndexOf('?');
        return i < 0 ? url : url[..i];
    }
}

// Узкие экстеншены для чтения полей ответа сервера — без модели под форму ответа.
internal static class JsonRead
{
    // Лист любого простого типа как текст: true -> "true", 28 -> "28".
    public static string? Str(this JsonObject? o, string key)
    {
        // A missing key, a JSON null, or an object or array value gives null.
        if (o is null || !o.TryGetPropertyValue(key, out var v) || v is not JsonValue value) return null;
        if (value.TryGetValue<string>(out var s)) return s;
        return value.ToJsonString();
    }

    /// <summary>
    /// A whitespace-only value becomes null.
    /// </summary>
    public static string? NonBlank(this JsonObject? o, string key)
        => o.Str(key) is { } s && !string.IsNullOrWhiteSpace(s) ? s : null;

    public static bool? Bool(this JsonObject? o, string key)
    {
        if (o is null || !o.TryGetPropertyValue(key, out var v) || v is not JsonValue value) return null;
        if (value.TryGetValue<bool>(out var b)) return b;
        // Accepts a JSON boolean or a string such as "true" or "False"; a number such as 1 gives
        // null.
        if (value.TryGetValue<string>(out var s) && bool.TryParse(s, out var p)) return p;
        return null;
    }

    /// <summary>
    /// A key that is present but not an object gives null.
    /// </summary>
    public static JsonObject? Obj(this JsonObject? o, string key)
        => o is not null && o.TryGetPropertyValue(key, out var v) ? v as JsonObject : null;

    // Непустой список строковых листов ИЛИ null.
    public static IReadOnlyList<string>? Strings(this JsonObject? o, string key)
    {
        if (o is null || !o.TryGetPropertyValue(key, out var v) || v is not JsonArray arr) return null;
        // Non-string items and blank strings are dropped, so ["a", 5, " ", "b"] gives ["a", "b"].
        var list = arr.OfType<JsonValue>().Select(v => v.TryGetValue<string>(out var s) ? s : null)
                      .Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s!).ToList();
        // An array with nothing usable gives null, not an empty list.
        return list.Count == 0 ? null : list;
    }
}
