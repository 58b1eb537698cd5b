/*
 * Sends HTTP requests through one HttpClient and retries them under an HttpRetryPolicy. The GET,
 * POST and PUT helpers all go through SendAsync, which checks the URL and then runs an attempt
 * loop that calls SendOnceAsync once per attempt. A transient exception or a retryable status
 * leads to a delay and another attempt until the attempts run out. The delay, the jitter and the
 * log can be injected, and each attempt gets its own timeout linked to the caller's token. The
 * JSON helpers call EnsureSuccess before they deserialize.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using Garvora.Core.Json;
using Garvora.Core.Support;

namespace Garvora.Core.Net;

/// <summary>
/// Межплатформенный HTTP поверх <see cref="HttpClient"/>.
/// Повторы — по <see cref="HttpRetryPolicy"/> (идемпотентные методы, 5xx/408/425/429, транспортные ошибки).
/// </summary>
public sealed class GarvoraHttpClient
{
    private readonly HttpClient _http;
    private readonly HttpRetryPolicy _retry;
    /// <summary>
    /// This defaults to Task.Delay and is awaited with the caller's token between attempts.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    /// <summary>
    /// This is passed to DelayBefore as the jitter fraction; the default Random.Shared.NextDouble
    /// returns values in [0, 1).
    /// </summary>
    private readonly Func<double> _jitter;
    private readonly ICoreLog _log;

    /// <summary>
    /// This applies to each attempt separately, not to the whole retry loop, and is 15 s by
    /// default.
    /// </summary>
    public TimeSpan Timeout { get; }

    public GarvoraHttpClient(HttpClient http, HttpRetryPolicy? retry = null, Func<TimeSpan, CancellationToken, Task>? delay = null,
        Func<double>? jitter = null, ICoreLog? log = null, TimeSpan? timeout = null)
    {
        _http = http; _retry = retry ?? HttpRetryPolicy.Default;
        _delay = delay ?? ((d, ct) => Task.Delay(d, ct));
        _jitter = jitter ?? Random.Shared.NextDouble;
        _log = log ?? NullCoreLog.Instance;
        Timeout = timeout ?? TimeSpan.FromSeconds(15);
    }

    public Task<HttpResult> GetAsync(string url, string? bearer = null,
        IReadOnlyDictionary<string, string>? headers = null, CancellationToken ct = default)
        => SendAsync(HttpMethod.Get, url, null, null, bearer, headers, ct);

    public Task<HttpResult> PostJsonAsync(string url, string json, string? bearer = null,
        IReadOnlyDictionary<string, string>? headers = null, CancellationToken ct = default)
        => SendAsync(HttpMethod.Post, url, System.Text.Encoding.UTF8.GetBytes(json), "application/json", bearer, headers, ct);

    public Task<HttpResult> PostJsonAsync<TBody>(string url, TBody body, string? bearer = null,
        IReadOnlyDictionary<string, string>? headers = null, CancellationToken ct = default)
        => PostJsonAsync(url, GarvoraJson.Serialize(body), bearer, headers, ct);

    public Task<HttpResult> PutAsync(string url, byte[] body, IReadOnlyDictionary<string, string> headers,
        CancellationToken ct = default)
    {
        // Content-Type belongs on the content, so it is split off here; if it is absent, Value is
        // null and no content type is set.
        var contentType = headers.FirstOrDefault(h => h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)).Value;
        var others = headers.Where(h => !h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                            .ToDictionary(h => h.Key, h => h.Value);
        // The default policy retries PUT, because AllowsMethod accepts it.
        return SendAsync(HttpMethod.Put, url, body, contentType, bearer: null, others, ct);
    }

    public async Task<T?> GetJsonAsync<T>(string url, string? bearer = null,
        IReadOnlyDictionary<string, string>? headers = null, CancellationToken ct = default)
    {
        var r = await GetAsync(url, bearer, headers, ct).ConfigureAwait(false);
        // This throws before deserializing, so an error body never reaches GarvoraJson.
        EnsureSuccess(r, url, HttpMethod.Get);
        return GarvoraJson.Deserialize<T>(r.Body);
    }

    public async Task<TResult?> PostJsonAsync<TBody, TResult>(string url, TBody body, string? bearer = null,
        IReadOnlyDictionary<string, string>? headers = null, CancellationToken ct = default)
    {
        var r = await PostJsonAsync(url, body, bearer, headers, ct).ConfigureAwait(false);
        EnsureSuccess(r, url, HttpMethod.Post);
        return GarvoraJson.Deserialize<TResult>(r.Body);
    }

    /// <summary>Неуспешный статус → <see cref="GarvoraCoreException"/> (ApiError из тела, если есть).</summary>
    public static void EnsureSuccess(HttpResult r, string url, HttpMethod method)
    {
        if (!r.IsSuccess)
            throw GarvoraCoreException.Http(url, r.StatusCode, ApiError.TryParse(r.Text), method.Method);
    }

    /// <summary>Общий путь: заголовки, таймаут на попытку, повторы, сбор <see cref="HttpResult"/>.</summary>
    public async Task<HttpResult> SendAsync(HttpMethod method, string url, byte[]? body, string? contentType,
        string? bearer, IReadOnlyDictionary<string, string>? headers, CancellationToken ct)
    {
        // A relative or malformed URL fails before the first attempt and is never retried.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            throw GarvoraCoreException.InvalidUrl(url);
        // For example, the default policy gives GET 3 attempts and gives POST 1 unless RetryPost
        // is set; a MaxAttempts below 1 is raised to 1.
        var attempts = _retry.AllowsMethod(method) ? Math.Max(1, _retry.MaxAttempts) : 1;
        for (var attempt = 1; ; attempt++)
        {
            // Once the caller has cancelled, the loop stops before starting a new attempt.
            ct.ThrowIfCancellationRequested();
            HttpResult? result = null;
            Exception? failure = null;
            try
            {
                // Only transient exceptions are caught here; any other exception, and any
                // exception after the caller's token is cancelled, propagates at once.
                result = await SendOnceAsync(method, uri, body, contentType, bearer, headers, ct).ConfigureAwait(false);
            }
            catch (Exception e) when (IsTransient(e, ct)) { failure = e; }

            // When failure is null, result is not null, because SendOnceAsync either returned or
            // threw.
            var retryable = failure is not null || HttpRetryPolicy.IsRetryableStatus(result!.StatusCode);
            // On the last attempt, a retryable status is returned as-is and the last transient
            // exception is rethrown.
            if (!retryable || attempt >= attempts)
            {
                if (failure is not null) throw failure;
                return result!;
            }
            // A Retry-After header takes precedence; after an exception, result is null, so only
            // backoff applies. For example, with the default policy, DelayBefore(2, …) gives 400
            // ms × 2^0 scaled by 0.5–1, which is 200–400 ms; before attempt 3 it is 400–800 ms.
            var wait = _retry.DelayBefore(attempt + 1, RetryAfter(result), _jitter());
            // GetLeftPart(Path) keeps the query string out of the log.
            _log.Debug("http", $"{method} {uri.GetLeftPart(UriPartial.Path)} → {failure?.GetType().Name ?? result!.StatusCode.ToString()}, повтор {attempt + 1}/{attempts} через {wait.TotalMilliseconds:0} мс");
            await _delay(wait, ct).ConfigureAwait(false);
        }
    }

    private async Task<HttpResult> SendOnceAsync(HttpMethod method, Uri uri, byte[]? body, string? contentType,
        string? bearer, IReadOnlyDictionary<string, string>? headers, CancellationToken ct)
    {
        // A new message is built for each attempt, because an HttpRequestMessage cannot be sent
        // twice.
        using var request = new HttpRequestMessage(method, uri);
        if (body is not null)
        {
            request.Content = new ByteArrayContent(body);
            if (contentType is not null) request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
        }
        if (!string.IsNullOrEmpty(bearer)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        // A header that the request collection rejects goes on the content instead; if there is no
        // body, it is dropped.
        if (headers is not null)
            foreach (var (k, v) in headers)
                if (!request.Headers.TryAddWithoutValidation(k, v)) request.Content?.Headers.TryAddWithoutValidation(k, v);

        // This fires on either the caller's cancel or Timeout. A timeout shows up as
        // TaskCanceledException while ct is not cancelled, so IsTransient treats it as retryable.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(Timeout);
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseContentRead, timeout.Token).ConfigureAwait(false);
        // The whole body is buffered under the same per-attempt timeout.
        var bytes = await response.Content.ReadAsByteArrayAsync(timeout.Token).ConfigureAwait(false);
        var responseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Multiple values are joined with commas. Content headers are written second, so they
        // override duplicate names, and lookup ignores case.
        foreach (var h in response.Headers) responseHeaders[h.Key] = string.Join(",", h.Value);
        foreach (var h in response.Content.Headers) responseHeaders[h.Key] = string.Join(",", h.Value);
        return new HttpResult((int)response.StatusCode, bytes, responseHeaders);
    }

    /// <summary>
    /// Caller cancellation is never transient, even though it also raises TaskCanceledException.
    /// </summary>
    private static bool IsTransient(Exception e, CancellationToken ct)
        => !ct.IsCancellationRequested && (e is HttpRequestException or TaskCanceledException or IOException);

    private static TimeSpan? RetryAfter(HttpResult? r)
    {
        var raw = r?.Header("Retry-After");
        if (raw is null) return null;
        // Retry-After is read as delta seconds or as an HTTP date. A past date gives a negative
        // span, which DelayBefore ignores, and an unparsable value gives null.
        if (int.TryParse(raw, out var seconds)) return TimeSpan.FromSeconds(seconds);
        return DateTimeOffset.TryParse(raw, out var date) ? date - DateTimeOffset.UtcNow : null;
    }

    /// <summary>Транспортная ошибка без ответа сервера (нет сети, DNS, ошибка подключения).</summary>
    public static bool IsOffline(Exception e) => e is HttpRequestException { HttpRequestError: HttpRequestError.NameResolutionError or HttpRequestError.ConnectionError }
        or HttpRequestException { InnerException: System.Net.Sockets.SocketException }
        or System.Net.Sockets.SocketException;
}
