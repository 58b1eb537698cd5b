/*
 * Talks to the Warehouses REST API. The four endpoint methods first resolve the owner id, then
 * build a GET query or a POST JSON body and pass it through CallAsync, which adds a bearer token,
 * sends the request and hands the status and body text to Classify. Classify alone turns HTTP
 * outcomes into TsdApiResult variants, so callers get Ok, Failed, Network or Unauthorized rather
 * than exceptions; only cancellation of the caller's token escapes. A null owner or a blank token
 * returns Unauthorized before anything is sent. TsdNetErrors separately maps send exceptions to
 * sync outcomes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Garvora.Tsd;

/// <summary>The TSD-Warehouses REST client. Every request resolves the Accounts
/// apiBase/idToken first; a missing token = unauthorized without network. Non-2xx never throws—mapped to
/// <see cref="TsdApiResult{T}"/>.</summary>
public sealed class TsdApi : ISnapshotSource
{
    /// <summary>
    /// Built lazily and only when no client is injected. A connect attempt gets 10 seconds and a
    /// whole request 30, and gzip and deflate bodies are decompressed transparently.
    /// </summary>
    private static readonly Lazy<HttpClient> DefaultHttp = new(() =>
    {
        var h = new HttpClient(new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(10),
            AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate,
        }) { Timeout = TimeSpan.FromSeconds(30) };
        return h;
    });

    private readonly HttpClient _http;
    private readonly ITsdAuth auth;
    private readonly Func<string> lang;

    /// <summary>
    /// An injected client is used as given; instances without one share the single lazy default.
    /// </summary>
    public TsdApi(ITsdAuth auth, Func<string> lang, HttpClient? http = null)
    {
        this.auth = auth;
        this.lang = lang;
        _http = http ?? DefaultHttp.Value;
    }

    public ITsdAuth Auth => auth;

    /// <summary>The session's cloud owner id (null = not resolved yet).</summary>
    public ValueTask<string?> OwnerIdAsync() => auth.OwnerIdAsync();

    /// <summary>GET …/snapshot with no warehouse = device menu (which warehouses this scanner may open).</summary>
    public async Task<TsdApiResult<IReadOnlyList<TsdWarehouse>>> WarehousesAsync(
        System.Threading.CancellationToken ct = default)
    {
        // A null owner means nobody is signed in, so the call returns Unauthorized without
        // touching the network.
        var owner = await auth.OwnerIdAsync().ConfigureAwait(false);
        if (owner is null) return new TsdApiResult<IReadOnlyList<TsdWarehouse>>.Unauthorized();
        return await GetJsonAsync("snapshot",
            new[] { ("userId", owner), ("list", "warehouses") },
            o =>
            {
                var list = new List<TsdWarehouse>();
                // A response without a warehouses array yields an empty list, and elements for
                // which Parse returns null are dropped instead of failing the call.
                foreach (var n in TsdJson.Arr(o, "warehouses") ?? new JsonArray())
                    if (TsdWarehouse.Parse(n as JsonObject) is { } w) list.Add(w);
                return (IReadOnlyList<TsdWarehouse>)list;
            }, ct).ConfigureAwait(false);
    }

    /// <summary>GET …/snapshot?since → snapshot or delta page.</summary>
    public async Task<TsdApiResult<TsdSnapshotPage>> PageAsync(string warehouseId, string? since,
        System.Threading.CancellationToken ct = default)
    {
        var owner = await auth.OwnerIdAsync().ConfigureAwait(false);
        if (owner is null) return new TsdApiResult<TsdSnapshotPage>.Unauthorized();
        var q = new List<(string, string)> { ("userId", owner), ("wh", warehouseId), ("lang", lang()) };
        // Without since the request asks for a whole snapshot, and with it a delta page; lang() is
        // read afresh on every call.
        if (!string.IsNullOrEmpty(since)) q.Add(("since", since));
        return await GetJsonAsync("snapshot", q,
            o => TsdSnapshotPage.Parse(o) ?? throw new FormatException("snapshot: no rev"), ct).ConfigureAwait(false);
    }

    /// <summary>POST …/sessions/list (optional status filter, up to 200 sessions).</summary>
    public async Task<TsdApiResult<IReadOnlyList<TsdSessionSummary>>> SessionsAsync(string warehouseId,
        string? status = null, System.Threading.CancellationToken ct = default)
    {
        var owner = await auth.OwnerIdAsync().ConfigureAwait(false);
        if (owner is null) return new TsdApiResult<IReadOnlyList<TsdSessionSummary>>.Unauthorized();
        var body = TsdJson.Obj(("userId", owner), ("warehouseId", warehouseId), ("status", status), ("limit", 200));
        return await PostJsonAsync("sessions/list", body,
            o =>
            {
                var list = new List<TsdSessionSummary>();
                foreach (var n in TsdJson.Arr(o, "sessions") ?? new JsonArray())
                    if (TsdSessionSummary.Parse(n as JsonObject) is { } s) list.Add(s);
                return (IReadOnlyList<TsdSessionSummary>)list;
            }, null, ct).ConfigureAwait(false);
    }

    /// <summary>POST …/sessions/get (one session; journal optional).</summary>
    public async Task<TsdApiResult<TsdSessionSummary>> SessionAsync(string warehouseId, string sessionId,
        bool journal = false, System.Threading.CancellationToken ct = default)
    {
        var owner = await auth.OwnerIdAsync().ConfigureAwait(false);
        if (owner is null) return new TsdApiResult<TsdSessionSummary>.Unauthorized();
        var body = TsdJson.Obj(("userId", owner), ("warehouseId", warehouseId), ("sessionId", sessionId), ("journal", journal));
        return await PostJsonAsync("sessions/get", body,
            o => TsdSessionSummary.Parse(TsdJson.Obj(o, "session")) ?? throw new FormatException("sessions/get: no session"),
            null, ct).ConfigureAwait(false);
    }

    /// <summary>POST JSON to the Warehouses api (`path` = absolute path or an admin TSD action); optional extra headers.</summary>
    public async Task<TsdApiResult<T>> PostJsonAsync<T>(string path, JsonObject body,
        Func<JsonObject, T> parse, IReadOnlyDictionary<string, string>? headers = null,
        System.Threading.CancellationToken ct = default)
    {
        string url;
        // Any exception from resolving the base or building the URL becomes a Network result. For
        // example, a base ending in /api/ with path snapshot gives …/api/admin/tsd/snapshot, while
        // path /v2/x gives …/api/v2/x.
        try { url = Url(await auth.ApiBaseAsync().ConfigureAwait(false), path); }
        catch (Exception e) { return new TsdApiResult<T>.Network(e.Message); }

        var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        // Headers are added without validation; one the request's header collection refuses is
        // skipped silently.
        foreach (var (k, v) in headers ?? new Dictionary<string, string>())
            req.Headers.TryAddWithoutValidation(k, v);
        return await CallAsync(req, parse, ct).ConfigureAwait(false);
    }

    /// <summary>Bearer-authenticated GET against the Warehouses api + query.</summary>
    public async Task<TsdApiResult<T>> GetJsonAsync<T>(string path, IReadOnlyList<(string, string)> query,
        Func<JsonObject, T> parse, System.Threading.CancellationToken ct = default)
    {
        string url;
        try { url = Url(await auth.ApiBaseAsync().ConfigureAwait(false), path); }
        catch (Exception e) { return new TsdApiResult<T>.Network(e.Message); }
        // Keys and values are percent-escaped, so ("since","a b") becomes since=a%20b; an empty
        // list leaves the URL without a question mark.
        if (query.Count > 0)
            url += "?" + string.Join("&", query.Select(q => Uri.EscapeDataString(q.Item1) + "=" + Uri.EscapeDataString(q.Item2)));
        return await CallAsync(new HttpRequestMessage(HttpMethod.Get, url), parse, ct).ConfigureAwait(false);
    }

    /// <summary>apiBase + "/admin/tsd/" + path; a path starting with '/' is appended to apiBase as is.</summary>
    public static string Url(string apiBase, string path)
        => apiBase.TrimEnd('/') + (path.StartsWith('/') ? path : "/admin/tsd/" + path);

    private async Task<TsdApiResult<T>> CallAsync<T>(HttpRequestMessage req, Func<JsonObject, T> parse,
        System.Threading.CancellationToken ct)
    {
        using (req)
        {
            string? token;
            try { token = await auth.IdTokenAsync().ConfigureAwait(false); }
            catch { token = null; }
            // The token is fetched per request and only after the URL is built, so a null, empty
            // or whitespace token stops here with nothing sent.
            if (string.IsNullOrWhiteSpace(token)) return new TsdApiResult<T>.Unauthorized();   // relogin
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

            int code;
            string text;
            // Only cancellation of the caller's token is rethrown. An HttpClient timeout also
            // surfaces as a cancellation but leaves ct untouched, so it falls through to Network.
            try
            {
                // The body is read inside the try, so a failure while streaming it also maps to
                // Network.
                using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
                code = (int)resp.StatusCode;
                text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception e) { return new TsdApiResult<T>.Network(e.Message); }
            return Classify(code, text, parse);
        }
    }

    /// <summary>Pure mapping: 200-299 → parse (no JSON object → Failed("invalid_json"), parse error →
    /// Failed("invalid_response")); 401 → Unauthorized; 408/429/5xx → Network; 403 → Failed(403); else Failed.</summary>
    public static TsdApiResult<T> Classify<T>(int code, string? text, Func<JsonObject, T> parse)
    {
        // The body is parsed before the status check so that error codes can be read from it; 401
        // wins over everything else.
        var o = TsdJson.ParseObject(text);
        if (code == 401) return new TsdApiResult<T>.Unauthorized();
        if (code is >= 200 and <= 299)
        {
            // A 2xx body that ParseObject cannot turn into an object gives invalid_json, and a
            // throwing parse delegate gives invalid_response; both keep the raw text.
            if (o is null) return new TsdApiResult<T>.Failed(code, "invalid_json", text);
            try { return new TsdApiResult<T>.Ok(parse(o)); }
            catch (Exception) { return new TsdApiResult<T>.Failed(code, "invalid_response", text); }
        }
        // Retryable statuses count as offline: 408, 429 and anything from 500 up, so 503 becomes
        // Network("HTTP 503").
        if (code is 408 or 429 or >= 500) return new TsdApiResult<T>.Network($"HTTP {code}");
        // The code prefers the body's error field, then its code field, then a fallback. A 404
        // with {"error":"not_found"} gives Failed(404,"not_found"), a 404 with neither field gives
        // http_404, and a bare 403 gives forbidden.
        var err = TsdJson.Str(o, "error") ?? TsdJson.Str(o, "code") ?? (code == 403 ? "forbidden" : $"http_{code}");
        return new TsdApiResult<T>.Failed(code, err, text);
    }

    // ---- ISnapshotSource ---------------------------------------------------

    Task<TsdApiResult<TsdSnapshotPage>> ISnapshotSource.PageAsync(string warehouseId, string? since,
        System.Threading.CancellationToken ct) => PageAsync(warehouseId, since, ct);
}

/// <summary>Net exception → sync outcome.</summary>
internal static class TsdNetErrors
{
    /// <summary>
    /// Separates sends that surely never left the device from those that may have reached the
    /// server.
    /// </summary>
    public static Garvora.Sync.SendResult Classify(Exception e)
    {
        if (Garvora.Sync.NetworkErrors.IsOffline(e)) return new Garvora.Sync.SendResult.NotDelivered(e.Message);
        // A cancel/timeout while connecting = nothing was sent;
        // only once sent is the outcome genuinely lost.
        var setup = e is OperationCanceledException or TimeoutException;
        // Both tests are needed. TimeoutException("connect timed out") is NotDelivered, while a
        // cancellation whose message lacks "connect" is Lost, because the server may already hold
        // the request.
        if (setup && e.Message.Contains("connect", StringComparison.OrdinalIgnoreCase))
            return new Garvora.Sync.SendResult.NotDelivered(e.Message);
        return new Garvora.Sync.SendResult.Lost(e.Message);
    }
}
