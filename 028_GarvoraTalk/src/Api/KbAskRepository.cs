/*
 * Posts JSON to two admin knowledge-base endpoints, using the caller's ID token as a bearer, and
 * turns every failed outcome into a KbAskException carrying a status and a short code. AskAsync
 * and CollectionsAsync serialize the request, pass it to PostAsync and deserialize the reply.
 * PostAsync makes one attempt through OnceAsync and, only on HTTP 429, waits the retry delay and
 * tries once more. OnceAsync fetches the token and base URL again on each attempt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Core.Json;
using Garvora.Core.Net;
using Garvora.Core.Support;
using Garvora.Voice;

namespace Garvora.Talk.Api;

public sealed class KbAskRepository
{
    public const string Main = "main";
    public static readonly TimeSpan CallTimeout = TimeSpan.FromSeconds(35);

    public const string AskPath = "/admin/kb/ask";
    public const string CollectionsPath = "/admin/kb/collections/list";

    private readonly IVoiceAuth _auth;
    private readonly GarvoraHttpClient _http;
    private readonly TimeSpan _retryDelay;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly ICoreLog _log;

    public KbAskRepository(IVoiceAuth auth, HttpClient http,
                           TimeSpan? retryDelay = null, ICoreLog? log = null,
                           Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _auth = auth;
        _log = log ?? NullCoreLog.Instance;
        // The client gets HttpRetryPolicy.None, so the only retry is the 429 retry in PostAsync;
        // CallTimeout caps each attempt.
        _http = new GarvoraHttpClient(http, HttpRetryPolicy.None, log: _log, timeout: CallTimeout);
        _retryDelay = retryDelay ?? TimeSpan.FromSeconds(2);
        // The delay can be injected; by default it is Task.Delay, which ends early when ct is
        // cancelled.
        _delay = delay ?? ((d, ct) => Task.Delay(d, ct));
    }

    public async Task<KbAskResponse> AskAsync(KbAskRequest req, CancellationToken ct = default)
    {
        var body = await PostAsync(AskPath, GarvoraJson.Serialize(req), ct).ConfigureAwait(false);
        // The HTTP call succeeded, so a body that fails to parse is reported with status 200 and
        // "bad_response".
        try { return GarvoraJson.Deserialize<KbAskResponse>(body); }
        catch (System.Text.Json.JsonException e) { throw new KbAskException(200, "bad_response", e.Message, e); }
    }

    public async Task<IReadOnlyList<KbCollectionRef>> CollectionsAsync(CancellationToken ct = default)
    {
        var body = await PostAsync(CollectionsPath, "{}", ct).ConfigureAwait(false);
        IReadOnlyList<KbCollectionRef> list;
        try { list = GarvoraJson.Deserialize<KbCollectionsListResponse>(body).Collections; }
        catch (System.Text.Json.JsonException e) { throw new KbAskException(200, "bad_response", e.Message, e); }
        // OrderBy is stable, so "main" moves to the front and the rest keep server order: [a,
        // main, b] becomes [main, a, b].
        return [.. list.OrderBy(c => c.Id == Main ? 0 : 1)];
    }

    private async Task<string> PostAsync(string path, string body, CancellationToken ct)
    {
        var (status, text) = await OnceAsync(path, body, ct).ConfigureAwait(false);
        // There is at most one retry; a second 429 falls through to the error branch below.
        if (status == 429)
        {
            await _delay(_retryDelay, ct).ConfigureAwait(false);
            (status, text) = await OnceAsync(path, body, ct).ConfigureAwait(false);
        }
        if (status < 200 || status > 299)
        {
            // If the body is not an error object, err stays null and the code falls back to the
            // status, e.g. 503 gives "http_503".
            GarvoraJson.TryDeserialize<KbErrorBody>(text, out var err);
            _log.Warn("talk", $"{path} → {status} {(text.Length <= 200 ? text : text[..200])}");
            throw new KbAskException(status, err?.Error ?? $"http_{status}", err?.Message);
        }
        return text;
    }

    private async Task<(int Status, string Text)> OnceAsync(string path, string body, CancellationToken ct)
    {
        string? token;
        try { token = await _auth.IdTokenAsync(ct).ConfigureAwait(false); }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested) { token = null; }
        // Status 0 marks failures that never produced an HTTP status.
        if (string.IsNullOrEmpty(token)) throw new KbAskException(0, "not_signed_in");

        // TrimEnd prevents a double slash when the base ends in "/".
        var url = (await _auth.ApiBaseAsync(ct).ConfigureAwait(false)).TrimEnd('/') + path;
        try
        {
            // A cancellation the caller did not request is the CallTimeout expiring, so it is
            // reported as "timeout".
            var r = await _http.PostJsonAsync(url, body, bearer: token, ct: ct).ConfigureAwait(false);
            return (r.StatusCode, r.Text);
        }
        catch (OperationCanceledException e) when (!ct.IsCancellationRequested)
        { throw new KbAskException(0, "timeout", e.Message, e); }
        catch (Exception e) when (e is HttpRequestException or System.IO.IOException or GarvoraCoreException)
        { throw new KbAskException(0, "network", e.Message, e); }
    }
}
