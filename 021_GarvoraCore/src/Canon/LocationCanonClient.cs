/*
 * Sends a location-canon write to the server as an authenticated JSON POST and sorts the reply
 * into an outcome. WriteAsync picks the operation id, serializes the body once, then calls
 * SendOnceAsync in a loop, waiting between attempts only while the failure status is transient.
 * Each attempt has its own timeout, linked to the caller's cancellation token. Timeouts and
 * network errors are reported as status 0 rather than thrown, so they feed the same retry check as
 * HTTP failures.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Core.Canon;

/// <summary>
/// Status is the HTTP code, or 0 when no response arrived; Receipt is set only for Applied.
/// </summary>
public sealed record LocationCanonResult(
    LocationCanonOutcome Outcome, int Status, string? Code, string OperationId,
    JsonObject? Receipt = null)
{
    public bool Ok => Outcome == LocationCanonOutcome.Applied;
}

/// <summary>The desktop canonWriter.callLocationCanon (CanonWriter.ts:58-93)
/// projected: own Bearer-authed POST, own operationId, bounded retries for
/// transient failures (status 0, 429, 5xx). The SAME operationId is reused on
/// every retry.</summary>
public sealed class LocationCanonClient
{
    public const string Path = "/cash-shift";
    /// <summary>
    /// Two delays mean at most three attempts: the first send plus two retries.
    /// </summary>
    public static readonly IReadOnlyList<TimeSpan> RetryDelays = [TimeSpan.FromMilliseconds(400), TimeSpan.FromMilliseconds(1200)];
    readonly HttpClient _http;
    readonly Func<TimeSpan, CancellationToken, Task> _delay;
    readonly TimeSpan _timeout;

    public LocationCanonClient(HttpClient http, Func<TimeSpan, CancellationToken, Task>? delay = null, TimeSpan? attemptTimeout = null)
    {
        _http = http;
        // The wait is injectable so retries can run without real delays; by default it is
        // Task.Delay, which honours the token.
        _delay = delay ?? ((d, ct) => Task.Delay(d, ct));
        _timeout = attemptTimeout ?? TimeSpan.FromSeconds(15);
    }

    public static string NewOperationId() => Guid.CreateVersion7().ToString("D");
    /// <summary>
    /// Status 0 is included so timeouts and network errors are retried like 429 and the listed 5xx
    /// codes.
    /// </summary>
    public static bool IsTransient(int status) => status is 0 or 429 or 500 or 502 or 503 or 504;

    public static JsonObject Body(string canon, string operationId, string locationId, JsonObject patch) =>
        new() { ["action"] = "location_canon", ["canon"] = canon, ["operationId"] = operationId, ["locationId"] = locationId, ["patch"] = patch.DeepClone() };

    public async Task<LocationCanonResult> WriteAsync(string apiBase, string idToken, string canon,
        string locationId, JsonObject patch, string? operationId = null, CancellationToken ct = default)
    {
        // The id is fixed here and reused on every retry, so the server sees repeats of one
        // operation.
        var opId = string.IsNullOrWhiteSpace(operationId) ? NewOperationId() : operationId;
        if (string.IsNullOrWhiteSpace(idToken))
            return new LocationCanonResult(LocationCanonOutcome.Failed, 401, "not_signed_in", opId);
        var url = apiBase.TrimEnd('/') + Path;
        // The body is encoded once, so every attempt sends identical bytes.
        var body = Encoding.UTF8.GetBytes(Body(canon, opId, locationId, patch).ToJsonString());
        var attempt = 0;
        for (;;)
        {
            ct.ThrowIfCancellationRequested();
            var result = await SendOnceAsync(url, idToken, body, opId, ct).ConfigureAwait(false);
            // Example: the first send returns 503, so wait 400 ms and set attempt to 1; a second
            // 503 waits 1200 ms and sets attempt to 2; a third 503 is returned because attempt
            // equals RetryDelays.Count.
            if (result.Ok || !IsTransient(result.Status) || attempt >= RetryDelays.Count) return result;
            await _delay(RetryDelays[attempt], ct).ConfigureAwait(false);
            attempt++;
        }
    }

    async Task<LocationCanonResult> SendOnceAsync(string url, string idToken, byte[] body, string opId, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new ByteArrayContent(body) };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The timeout is per attempt, and the linked source still stops the request if the caller
        // cancels.
        cts.CancelAfter(_timeout);
        try
        {
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseContentRead, cts.Token).ConfigureAwait(false);
            var text = await response.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
            var obj = TryObject(text);
            var status = (int)response.StatusCode;
            if (status >= 200 && status < 300) return new LocationCanonResult(LocationCanonOutcome.Applied, status, null, opId, obj);
            var code = obj?["error"] is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;
            // Only 403 is reported as Forbidden. Other non-success statuses are Failed, and the
            // server's "error" string is kept when present.
            return new LocationCanonResult(status == 403 ? LocationCanonOutcome.Forbidden : LocationCanonOutcome.Failed, status, code, opId);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // This handler runs only when the caller's token is not cancelled, so it catches the
            // timeout; a cancellation by the caller propagates instead.
            return new LocationCanonResult(LocationCanonOutcome.Failed, 0, "timeout", opId);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            return new LocationCanonResult(LocationCanonOutcome.Failed, 0, "network", opId);
        }
    }

    static JsonObject? TryObject(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // ParseSettings yields null for blank text, invalid JSON or a root that is not an object.
        try { return KdsStationSetSwitch.ParseSettings(text); }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException) { return null; }
    }
}
