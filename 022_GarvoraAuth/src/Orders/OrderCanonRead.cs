/*
 * Reads one order's JSON either through an authenticated POST to the canon path on the API base or
 * through the injected anonymous GET of the full link. ReadAsync first asks for an ID token and
 * goes anonymous when there is none; otherwise it checks the per-apiBase unavailability memo,
 * sends the etag remembered for the URL, and retries once after a token refresh on 401. A "path
 * unavailable" reply marks the apiBase for ten minutes and falls back to anonymous reading. The
 * two concurrent dictionaries are the only shared state: URL to last etag and order JSON, and
 * apiBase to the time until which the canon path is skipped.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Garvora.Auth.Net;
using Garvora.Core.Net;
using Garvora.Core.Support;

namespace Garvora.Auth.Orders;

/// <summary>Reader заказа из полной ссылки — авторизуемый, с памятью etag и анонимным фолбэком.</summary>
public sealed partial class OrderCanonRead
{
    /// <summary>Путь протокола — 404 без кода ошибки на нём означает недоступный путь, а не ответ «не найдено».</summary>
    public const string Path = "/admin/orders/list";

    /// <summary>Лимит записей памяти etag/json.</summary>
    public const int MemoEntries = 256;

    /// <summary>Сколько помнить недоступность пути — всё это время чтение идёт анонимно.</summary>
    public static readonly TimeSpan UnavailableMemo = TimeSpan.FromMinutes(10);

    readonly IOrdersListAuth _auth;
    readonly AuthHttp _http;
    readonly Func<string, CancellationToken, Task<string>> _anonymousGet;
    readonly Func<CancellationToken, Task<bool>>? _refreshToken;
    readonly ICoreLog _log;
    readonly TimeProvider _time;

    // Последние etag/json по url и мемо недоступности по apiBase.
    readonly ConcurrentDictionary<string, (string Etag, string Json)> _memo =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Holds an expiry time per apiBase, compared with _time; an entry is removed only after a
    /// successful POST, so an expired one just lingers until then.
    /// </summary>
    readonly ConcurrentDictionary<string, DateTimeOffset> _unavailable = new(StringComparer.Ordinal);

    public OrderCanonRead(IOrdersListAuth auth, AuthHttp http,
        Func<string, CancellationToken, Task<string>> anonymousGet,
        Func<CancellationToken, Task<bool>>? refreshToken = null,
        ICoreLog? log = null, TimeProvider? time = null)
    {
        _auth = auth;
        _http = http;
        _anonymousGet = anonymousGet;
        _refreshToken = refreshToken;
        _log = log ?? NullCoreLog.Instance;
        _time = time ?? TimeProvider.System;
    }

    // ---- URL ------------------------------------------------------

    /// <summary>Хвост ссылки: домен и идентификатор заказа.</summary>
    [GeneratedRegex(@"^([^/?#]+)/([^/.?#]+)\.order\.json$", RegexOptions.CultureInvariant)]
    private static partial Regex CanonTail();

    /// <summary>Парсинг ссылки: префикс — orders-apiBase, хвост — (domain, orderId).</summary>
    public static bool TryParseCanonUrl(string ordersPublicBase, string url, out string domain, out string orderId)
    {
        domain = orderId = "";
        var prefix = ordersPublicBase.TrimEnd('/') + "/";
        if (string.IsNullOrEmpty(ordersPublicBase) || !url.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            return false;
        // Example: a tail "shop.example/A%2017.order.json" gives domain "shop.example" and orderId
        // "A 17" after unescaping; the domain group may contain dots, the order group may not.
        var tail = CanonTail().Match(url[prefix.Length..]);
        if (!tail.Success)
            return false;
        domain = Uri.UnescapeDataString(tail.Groups[1].Value);
        orderId = Uri.UnescapeDataString(tail.Groups[2].Value);
        return domain.Length > 0 && orderId.Length > 0;
    }

    // ---- протокол -------------------------------------------------

    /// <summary>Тело запроса: режим, домен, заказ и, если есть, etag.</summary>
    public static string CanonRequestBody(string domain, string orderId, string? etag)
    {
        var body = new JsonObject
        {
            ["mode"] = "canon",
            ["domain"] = domain,
            ["orderId"] = orderId
        };
        // Without an etag the server is asked for a full read, so a missing or empty memo value
        // never sends an empty etag field.
        if (!string.IsNullOrEmpty(etag))
            body["etag"] = etag;
        return body.ToJsonString();
    }

    /// <summary>
    /// Читает заказ. С токеном — POST на путь протокола с etag из памяти. Без сессии<br/>
    /// или при недоступном пути — анонимный GET по ссылке.
    /// </summary>
    public async Task<string> ReadAsync(string url, string domain, string orderId,
        CancellationToken ct = default)
    {
        string? token;
        try
        {
            // Cancellation still propagates; any other failure is treated like having no session.
            token = await _auth.IdTokenAsync(ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Ошибка получения токена не отменяет чтение.
            token = null;
        }
        if (string.IsNullOrWhiteSpace(token))
            return await AnonymousAsync(url, "no_session", ct).ConfigureAwait(false);
        // Trimmed so the memo key and the joined request URL are the same whatever trailing
        // slashes the base has.
        var apiBase = (await _auth.ApiBaseAsync(ct).ConfigureAwait(false)).TrimEnd('/');

        // Путь недавно был недоступен — читаем анонимно.
        if (_unavailable.TryGetValue(apiBase, out var memoUntil) && memoUntil > _time.GetUtcNow())
            return await AnonymousAsync(url, "canon_unavailable_memo", ct).ConfigureAwait(false);

        // With no entry, known is the default tuple, so Etag and Json are null and the first
        // request carries no etag.
        _memo.TryGetValue(url, out var known);
        var reply = await PostAsync(apiBase, token, domain, orderId, known.Etag, ct).ConfigureAwait(false);

        // 401 — один refresh и повтор запроса.
        if (reply.Status == 401 && _refreshToken is not null && await RefreshAsync(ct).ConfigureAwait(false))
        {
            // The retry happens only if the refresh reports true and a non-blank token comes back;
            // a second 401 falls through to the error handling below with the same remembered
            // etag.
            var again = await FreshTokenAsync(ct).ConfigureAwait(false);
            if (again is not null)
                reply = await PostAsync(apiBase, token = again, domain, orderId, known.Etag, ct).ConfigureAwait(false);
        }

        if (!reply.IsSuccess)
        {
            var err = ApiError.TryParse(reply.Text);
            // Checked before the generic errors: a 404 carrying "domain_not_found" has an error
            // code, so it is not treated as unavailable and becomes NotFound, while any other
            // coded 404 becomes an HTTP exception.
            if (PathUnavailable(reply.Status, err))
            {
                // Путь недоступен — запоминаем и читаем анонимно.
                _unavailable[apiBase] = _time.GetUtcNow() + UnavailableMemo;
                _log.Warn("orderCanon", $"order_canon_unavailable status={reply.Status} {err?.Error}");
                return await AnonymousAsync(url, "canon_unavailable", ct).ConfigureAwait(false);
            }
            _log.Warn("orderCanon", $"POST {Path} canon -> HTTP {reply.Status} {err?.Error ?? err?.Code}");
            if (reply.Status == 404 && err?.Error == "domain_not_found")
                throw GarvoraCoreException.NotFound(url);
            throw GarvoraCoreException.Http(url, reply.Status, err, "POST");
        }
        // Any successful reply clears the unavailability mark for this apiBase.
        _unavailable.TryRemove(apiBase, out _);
        var text = ParseObject(reply.Text)
            ?? throw GarvoraCoreException.Http(url, 502, new ApiError(null, "bad_response", null, null), "POST");
        // Only JSON true or the string "true" counts; a missing or other value means not found,
        // and the stale memo entry for the URL is dropped.
        if (!IsTrue(text["found"]))
        {
            _memo.TryRemove(url, out _);
            throw GarvoraCoreException.NotFound(url);
        }
        var etag = text["etag"] is JsonValue ev && ev.GetValueKind() == JsonValueKind.String
            ? ev.GetValue<string>() : null;
        if (IsTrue(text["notModified"]))
        {
            // Example: memo ("e1", json) and a notModified reply with etag "e1" return the
            // remembered JSON without reading any order field.
            if (known.Json != null && etag != null && etag == known.Etag)
                return known.Json;
            _memo.TryRemove(url, out _);
            // notModified без совпадения с памятью — повторяем запрос без etag.
            var again = await PostAsync(apiBase, token, domain, orderId, null, ct).ConfigureAwait(false);
            if (!again.IsSuccess)
                throw GarvoraCoreException.Http(url, again.Status, ApiError.TryParse(again.Text), "POST");
            text = ParseObject(again.Text)
                ?? throw GarvoraCoreException.Http(url, 502, new ApiError(null, "bad_response", null, null), "POST");
            if (!IsTrue(text["found"]))
                throw GarvoraCoreException.NotFound(url);
            etag = text["etag"] is JsonValue ev2 && ev2.GetValueKind() == JsonValueKind.String
                ? ev2.GetValue<string>() : null;
        }
        if (text["order"] is not JsonObject order)
            throw GarvoraCoreException.Http(url, 502,
                new ApiError(null, "bad_response", "canon: нет order", null), "POST");
        var json = order.ToJsonString();
        // With a null or empty etag the URL's memo entry is removed rather than stored.
        Remember(url, etag, json);
        return json;
    }

    /// <summary>
    /// Путь недоступен: 400 с кодом unknown_mode либо 404 без кода ошибки.
    /// </summary>
    public static bool PathUnavailable(int status, ApiError? api)
    {
        if (status == 400 && api?.Error == "unknown_mode")
            return true;
        return status == 404 && string.IsNullOrEmpty(api?.Error);
    }

    /// <summary>Память etag/json; при заполнении сбрасывается целиком.</summary>
    void Remember(string url, string? etag, string json)
    {
        if (string.IsNullOrEmpty(etag))
        {
            _memo.TryRemove(url, out _);
            return;
        }
        // Overwriting an existing URL never clears; adding a new URL when 256 entries exist
        // empties the dictionary first, leaving just this one.
        if (_memo.Count >= MemoEntries && !_memo.ContainsKey(url))
            _memo.Clear();
        _memo[url] = (etag, json);
    }

    async Task<bool> RefreshAsync(CancellationToken ct)
    {
        try
        {
            // The null-forgiving operator relies on ReadAsync calling this only when _refreshToken
            // is set; a thrown failure counts as a failed refresh.
            return await _refreshToken!(ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// Re-reads the token after a refresh; blank values and non-cancellation failures both become
    /// null, which skips the retry.
    /// </summary>
    async Task<string?> FreshTokenAsync(CancellationToken ct)
    {
        try
        {
            var t = await _auth.IdTokenAsync(ct).ConfigureAwait(false);
            return string.IsNullOrWhiteSpace(t) ? null : t;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>POST на путь протокола с таймаутом OrdersLiveList.RequestTimeout.</summary>
    async Task<AuthReply> PostAsync(string apiBase, string token, string domain, string orderId,
        string? etag, CancellationToken ct)
    {
        var headers = new Dictionary<string, string>();
        try
        {
            var origin = await _auth.OriginAsync(ct).ConfigureAwait(false);
            // The Origin header is sent with trailing slashes stripped, and any failure to get it
            // leaves the request without the header.
            if (origin is not null && !string.IsNullOrWhiteSpace(origin))
                headers["Origin"] = origin.TrimEnd('/');
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Origin необязателен.
        }
        // The caller's token is sent as auth, and both ct and OrdersLiveList.RequestTimeout bound
        // the call.
        return await _http.SendAsync(HttpMethod.Post, apiBase + Path,
            Encoding.UTF8.GetBytes(CanonRequestBody(domain, orderId, etag)), "application/json", token,
            headers, ct, OrdersLiveList.RequestTimeout).ConfigureAwait(false);
    }

    /// <summary>
    /// Accepts either a JSON true or the string "true"; null, false, numbers and other strings all
    /// give false.
    /// </summary>
    static bool IsTrue(JsonNode? n)
        => n is JsonValue v && (v.GetValueKind() == JsonValueKind.String
            ? v.GetValue<string>() == "true" : v.GetValueKind() == JsonValueKind.True);

    static JsonObject? ParseObject(string text)
    {
        try
        {
            // Valid JSON that is not an object, such as an array or number, yields null just like
            // invalid JSON, and callers turn it into a 502 bad_response.
            return JsonNode.Parse(text) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Anonymous read of the public object when the canon path can't be used.</summary>
    private async Task<string> AnonymousAsync(string url, string reason, CancellationToken ct)
    {
        _log.Info("orderCanon", $"anonymous read ({reason})");
        // The anonymous result is returned as is and never touches the etag memo.
        return await _anonymousGet(url, ct).ConfigureAwait(false);
    }
}
