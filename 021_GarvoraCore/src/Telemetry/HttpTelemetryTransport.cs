/*
 * Sends telemetry JSON over HTTP and reports outcomes as status codes or nullable strings instead
 * of exceptions. PostAsync sends a UTF-8 JSON body, reads a Retry-After hint only for 429 or 503,
 * and keeps a success body only within the size cap. GetAsync returns a success body under the
 * same cap. Cancellation through the caller's token still propagates.
 */
using System.Net.Http.Headers;

namespace Garvora.Core.Telemetry;

/// <summary>
/// Status-aware HTTP transport: network failures and client timeouts map to
/// status 0 instead of exceptions. Retry-After parsing: delta-seconds first,
/// then HTTP date, else null.
/// </summary>
public sealed class HttpTelemetryTransport : ITelemetryTransport
{
    private readonly HttpClient _http;
    private const int MaxBodyChars = 65536;

    public HttpTelemetryTransport(HttpClient http) { _http = http; }

    public async Task<TelemetryResponse> PostAsync(string url, string body, CancellationToken ct)
    {
        // The exception filter only swallows these exceptions when the caller's token is not
        // cancelled, so caller cancellation still escapes.
        try
        {
            using var content = new StringContent(body, TelemetryV2.Utf8, "application/json");
            using var response = await _http.PostAsync(url, content, ct).ConfigureAwait(false);
            var code = (int)response.StatusCode;
            // Other statuses get null even when a Retry-After header is present.
            long? retry = code == 429 || code == 503 ? RetryAfterSec(response.Headers.RetryAfter) : null;
            string? text = null;
            if (response.IsSuccessStatusCode)
            {
                text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                // An oversized body is dropped, not truncated: a 70 000-character 200 response
                // yields Status 200 with Body null.
                if (text.Length > MaxBodyChars) text = null;
            }
            return new TelemetryResponse(code, retry, text);
        }
        catch (Exception ex) when ((ex is HttpRequestException || ex is TaskCanceledException) && !ct.IsCancellationRequested)
        {
            return new TelemetryResponse(0); // client-timeout TaskCanceledException included
        }
    }

    public async Task<string?> GetAsync(string url, CancellationToken ct)
    {
        try
        {
            using var response = await _http.GetAsync(url, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;
            var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return text.Length <= MaxBodyChars ? text : null;
        }
        catch (Exception ex) when ((ex is HttpRequestException || ex is TaskCanceledException) && !ct.IsCancellationRequested)
        {
            return null;
        }
    }

    internal static long? RetryAfterSec(RetryConditionHeaderValue? h)
    {
        // The cast truncates toward zero, so a delta of 1.9 seconds gives 1.
        if (h?.Delta is { } d) return Math.Max(0, (long)d.TotalSeconds);
        // A date already past, such as 90 seconds ago, clamps to 0.
        if (h?.Date is { } at) return Math.Max(0, (long)(at - DateTimeOffset.UtcNow).TotalSeconds);
        return null;
    }

    /// <summary>
    /// Callers see only whether the status was 2xx; the retry hint and body are discarded.
    /// </summary>
    internal async Task<bool> SendLegacyAsync(string url, string body, CancellationToken ct)
        => (await PostAsync(url, body, ct).ConfigureAwait(false)).Ok;
}

/// <summary>Adapter over a bool-returning send delegate: success maps to 204, failure to status 0; it has no status endpoint.</summary>
internal sealed class BoolTelemetryTransport : ITelemetryTransport
{
    private readonly Func<string, string, CancellationToken, Task<bool>> _send;

    public BoolTelemetryTransport(Func<string, string, CancellationToken, Task<bool>> send) { _send = send; }

    public async Task<TelemetryResponse> PostAsync(string url, string body, CancellationToken ct)
        => new(await _send(url, body, ct).ConfigureAwait(false) ? 204 : 0);

    public Task<string?> GetAsync(string url, CancellationToken ct) => Task.FromResult<string?>(null);
}
