/*
 * Routes storage reads and writes for the YC contour to one of three backends, chosen by bucket
 * and key. Account-data keys under the caller's own users/{sub}/ prefix go straight to YcStorage.
 * Other owners' prefixes go through the app.api storage-op endpoint as text, and the orders bucket
 * goes through YcOrdersIngest. Each public call first resolves a Route with RouteAsync, which
 * validates the key and compares its owner segment with the current sub, then switches on the
 * route type. Courier position and proof-photo keys in the orders bucket are matched by regex
 * before routing and posted to dedicated endpoints instead.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.IO;
using Garvora.Auth.Net;
using Garvora.Auth.Yc;
using Garvora.Core.Config;

namespace Garvora.Auth.Storage;

/// <summary>
/// Шлюз хранилища YC-контура.
/// <para>
/// • <b>Бакет данных аккаунта</b> — ключи <c>users/{owner}/…</c>: свой префикс — прямыми S3-вызовами
/// (access-токен пользователя), чужой префикс — ручкой app.api <c>POST /admin/storage/op</c>
/// (только текст/JSON; бинарные операции с чужим префиксом — <see cref="StorageUnsupportedException"/>).
/// </para>
/// <para>
/// • <b>Бакет заказов</b> — через приёмник заказов <see cref="YcOrdersIngest"/> (id-токен вызывающего):
/// чтение читаемых ключей, запись — только ключей-сигналов в JSON.
/// </para>
/// <para>
/// • Позиция курьера и фото-подтверждение в бакете заказов — отдельные ручки app.api
/// <c>POST /courier/position</c> и <c>POST /courier/pod</c>.
/// </para>
/// </summary>
public sealed partial class YcStorageGateway : IStorageGateway
{
    /// <summary>Бакеты данных аккаунта всех брендов (в нижнем регистре).</summary>
    private static readonly HashSet<string> DataBuckets = Brands.All
        .Select(b => b.DataBucket.ToLowerInvariant()).ToHashSet();

    /// <summary>Бакеты заказов всех брендов (в нижнем регистре).</summary>
    private static readonly HashSet<string> OrdersBuckets = Brands.All
        .Select(b => b.OrdersBucket.ToLowerInvariant()).ToHashSet();

    /// <summary>
    /// Content types are compared with plain string equality, so a value such as application/json;
    /// charset=utf-8 does not count as JSON and is rejected wherever JSON is required.
    /// </summary>
    private const string Json = "application/json";
    private const string Jpeg = "image/jpeg";

    /// <summary>Маршрут app.api приёмника JSON-пакетов позиции курьера (<c>/courier/position</c>).</summary>
    private const string CourierPositionPath = "/courier/position";

    /// <summary>Маршрут app.api приёмника фото-подтверждения (<c>/courier/pod</c>).</summary>
    private const string CourierPodPath = "/courier/pod";

    /// <summary>
    /// Used only in the error text for a bucket that is neither an orders bucket nor an account
    /// data bucket.
    /// </summary>
    private readonly BrandInfo _brand;
    /// <summary>
    /// Returns the current user's sub; RouteAsync compares it with the owner segment of each
    /// data-bucket key to choose own or foreign access.
    /// </summary>
    private readonly Func<CancellationToken, Task<string>> _sub;
    /// <summary>
    /// Token for the storage-op and courier endpoints; a null result becomes
    /// InvalidOperationException at each use, before any request is sent.
    /// </summary>
    private readonly Func<CancellationToken, Task<string>> _idToken;
    private readonly AuthHttp _http;
    // Базовый адрес app.api (без завершающего '/'): /admin/storage/op и ручки курьера — относительно него.
    private readonly string _base;
    /// <summary>
    /// Handles the caller's own prefix only; it receives paths relative to users/{sub}/, never full
    /// keys.
    /// </summary>
    private readonly YcStorage _presign;
    private readonly YcOrdersIngest _ingest;

    /// <summary>
    /// Both clients are built from the same AuthHttp and base address: YcStorage with the access
    /// token, YcOrdersIngest with the id token. The optional delay is passed only to
    /// YcOrdersIngest.
    /// </summary>
    public YcStorageGateway(BrandInfo brand, Func<CancellationToken, Task<string>> sub,
        Func<CancellationToken, Task<string>> idToken, Func<CancellationToken, Task<string>> accessToken,
        AuthHttp http, string? baseUrl = null, Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _brand = brand;
        _sub = sub;
        _idToken = idToken;
        _http = http;
        // Trailing slashes are trimmed so that appending routes that start with '/' never produces
        // a double slash.
        _base = (baseUrl ?? brand.ApiBase).TrimEnd('/');
        _presign = new YcStorage(brand, accessToken, http, _base);
        _ingest = new YcOrdersIngest(brand, idToken, http, _base, delay);
    }

    /// <summary>
    /// The input is trimmed and lowercased before lookup to match the lowercased sets, so '
    /// Data-Bucket ' finds data-bucket.
    /// </summary>
    public static bool IsDataBucket(string bucket) => DataBuckets.Contains(bucket.Trim().ToLowerInvariant());
    public static bool IsOrdersBucket(string bucket) => OrdersBuckets.Contains(bucket.Trim().ToLowerInvariant());

    public async Task<string?> GetTextAsync(string bucket, string key, CancellationToken ct = default)
    {
        var route = await RouteAsync(bucket, key, ct).ConfigureAwait(false);
        switch (route)
        {
            case Route.Own own:
            {
                // Несуществующий объект самого владельца — null → StorageNotFoundException.
                var text = await _presign.GetTextAsync(own.Path, ct).ConfigureAwait(false);
                return text ?? throw new StorageNotFoundException(bucket, key);
            }
            // The storage-op endpoint returns text only; OpGetAsync turns a missing or non-string
            // content into StorageNotFoundException.
            case Route.Foreign foreign:
                return await OpGetAsync(bucket, foreign.Key, ct).ConfigureAwait(false);
            case Route.Ingest ing:
                // The ingest returns bytes, which are decoded here as UTF-8.
                return Encoding.UTF8.GetString(await _ingest.GetAsync(ing.Key, ct).ConfigureAwait(false));
            default:
                throw new InvalidOperationException();
        }
    }

    public async Task<byte[]?> GetBytesAsync(string bucket, string key, CancellationToken ct = default)
    {
        var route = await RouteAsync(bucket, key, ct).ConfigureAwait(false);
        switch (route)
        {
            case Route.Own own:
                return await _presign.GetObjectAsync(own.Path, ct).ConfigureAwait(false)
                    ?? throw new StorageNotFoundException(bucket, key);
            // Binary reads of another owner's prefix are refused before any request is sent,
            // because the storage-op route carries only text.
            case Route.Foreign:
                throw new StorageUnsupportedException(
                    $"YC-контур: бинарное чтение чужого префикса не поддержано сервером ({bucket}/{key})");
            case Route.Ingest ing:
                return await _ingest.GetAsync(ing.Key, ct).ConfigureAwait(false);
            default:
                throw new InvalidOperationException();
        }
    }

    public async Task PutTextAsync(string bucket, string key, string content, string contentType = Json,
        CancellationToken ct = default)
    {
        // Позиция курьера в бакете заказов — отдельной ручкой POST /courier/position, мимо общего маршрута.
        if (IsOrdersBucket(bucket) && CourierPositionTarget(key) is { } target)
        {
            await PostCourierPositionAsync(target, content, contentType, bucket, key, ct).ConfigureAwait(false);
            return;
        }

        // Any other orders-bucket key goes through RouteAsync, which requires it to be readable;
        // IngestPutAsync then limits writes further to signal keys.
        var route = await RouteAsync(bucket, key, ct).ConfigureAwait(false);
        switch (route)
        {
            case Route.Own own:
                await _presign.PutTextAsync(own.Path, content, contentType, ct).ConfigureAwait(false);
                break;
            case Route.Foreign foreign:
                // Foreign writes must be JSON. The request always sends contentType as
                // application/json, with the content as a string field.
                if (contentType != Json)
                    throw new StorageUnsupportedException(
                        $"YC-контур: запись в чужой префикс возможна только как {Json} (запрошено {contentType}, {bucket}/{key})");
                await StorageOpAsync(new JsonObject
                {
                    ["op"] = "put", ["key"] = foreign.Key, ["content"] = content, ["contentType"] = Json,
                }, ct).ConfigureAwait(false);
                break;
            case Route.Ingest ing:
                // Приёмник заказов принимает на запись только ключи-сигналы.
                await IngestPutAsync(bucket, ing.Key, Encoding.UTF8.GetBytes(content), contentType, ct)
                    .ConfigureAwait(false);
                break;
        }
    }

    public async Task PutBytesAsync(string bucket, string key, byte[] bytes, string contentType,
        CancellationToken ct = default)
    {
        // Фото-подтверждение в бакете заказов — приёмником /courier/pod (см. CourierPodPath).
        if (IsOrdersBucket(bucket) && ProofPhotoTarget(key) is { } pod)
        {
            await PostProofPhotoAsync(pod, bytes, contentType, bucket, key, ct).ConfigureAwait(false);
            return;
        }

        var route = await RouteAsync(bucket, key, ct).ConfigureAwait(false);
        switch (route)
        {
            case Route.Own own:
                await _presign.PutObjectAsync(own.Path, bytes, contentType, ct).ConfigureAwait(false);
                break;
            // The storage-op route has no binary form, so this fails without a request.
            case Route.Foreign:
                throw new StorageUnsupportedException(
                    $"YC-контур: запись бинаря в чужой префикс не поддержана сервером ({bucket}/{key})");
            case Route.Ingest ing:
                await IngestPutAsync(bucket, ing.Key, bytes, contentType, ct).ConfigureAwait(false);
                break;
        }
    }

    /// <summary>
    /// Запись в бакет заказов: только ключи-сигналы и только JSON, через приёмник заказов.
    /// </summary>
    private async Task IngestPutAsync(string bucket, string key, byte[] body, string contentType,
        CancellationToken ct)
    {
        // The key check runs before the content-type check. The content type is only validated and
        // is not forwarded to the ingest.
        if (!OrdersIngestKeys.IsSignal(key))
            throw new StorageUnsupportedException(
                $"YC-контур: приёмник заказов принимает на запись только {string.Join(", ", OrdersIngestKeys.PutSuffixes)} ({bucket}/{key})");
        if (contentType != Json)
            throw new StorageUnsupportedException(
                $"YC-контур: приёмник заказов принимает только {Json} (запрошено {contentType}, {bucket}/{key})");
        await _ingest.PutAsync(key, body, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Маршрут: бакет заказов → приёмник заказов; бакет данных аккаунта → свой префикс (прямой S3) либо
    /// чужой префикс (/admin/storage/op); любой другой бакет — неподдерживаемо.
    /// </summary>
    private async Task<Route> RouteAsync(string bucket, string key, CancellationToken ct)
    {
        // The orders bucket is tested first, so its keys never pass through Sanitize and need not
        // start with users/.
        if (IsOrdersBucket(bucket))
        {
            if (!OrdersIngestKeys.IsReadable(key))
                throw new StorageUnsupportedException(
                    $"YC-контур: приёмник заказов обслуживает только ключи вида {{DOMAIN}}/{{object}}; ключ {key} (бакет {bucket})");
            return new Route.Ingest(key);
        }
        if (!IsDataBucket(bucket))
            throw new StorageUnsupportedException(
                $"YC-контур: бакет '{bucket}' недоступен — обслуживается только бакет данных аккаунта ({_brand.Domain}); ключ {key}");
        // After Sanitize, the key has at least three segments and a non-blank owner, so
        // segments[1] always exists.
        var clean = Sanitize(bucket, key);
        var segments = clean.Split('/');                 // ["users", sub, …]
        var owner = segments[1];
        var sub = await _sub(ct).ConfigureAwait(false);
        // Example: key users/abc/notes/a.json with sub abc gives Own(notes/a.json); with sub xyz
        // it gives Foreign with the full key. The string comparison is ordinal and case-sensitive.
        return owner == sub
            ? new Route.Own(clean[("users/" + owner + "/").Length..])
            : new Route.Foreign(clean);
    }

    /// <summary>Пропускает только ключи вида users/{owner}/…; иначе — <see cref="StorageUnsupportedException"/>.</summary>
    internal static string Sanitize(string bucket, string key)
    {
        // Examples: users/abc/x passes and is returned unchanged. users/abc/ fails because every
        // segment after the owner is blank, users//x fails on the double slash, and users/abc/../x
        // fails on the '..' segment.
        var segments = key.Split('/');
        if (string.IsNullOrWhiteSpace(key) || key.StartsWith('/') || key.Contains("//", StringComparison.Ordinal)
            || key.Contains('\\') || segments[0] != "users" || segments.Length < 3
            || segments.Any(s => s == ".." || s == ".") || string.IsNullOrWhiteSpace(segments[1])
            || segments.Skip(2).All(string.IsNullOrWhiteSpace))
            throw new StorageUnsupportedException(
                $"YC-контур: ключ '{key}' вне поддерживаемой формы users/{{owner}}/… (бакет {bucket})");
        return key;
    }

    private async Task<string> OpGetAsync(string bucket, string key, CancellationToken ct)
    {
        // A notFound flag of true, a missing content, or a content that is not a JSON string all
        // become StorageNotFoundException.
        var obj = await StorageOpAsync(new JsonObject { ["op"] = "get", ["key"] = key }, ct).ConfigureAwait(false);
        var content = obj["content"] is JsonValue jv && jv.TryGetValue<string>(out var c) ? c : null;
        if (JsonRead.Bool(obj, "notFound") == true || content is null)
            throw new StorageNotFoundException(bucket, key);
        return content;
    }

    private async Task<JsonObject> StorageOpAsync(JsonObject payload, CancellationToken ct)
    {
        var token = await _idToken(ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException("YcStorageGateway: нет id-токена — сессия не активна");
        var reply = await _http.PostJsonAsync(_base + "/admin/storage/op", payload, token, ct).ConfigureAwait(false);
        var json = reply.Json;
        // Success needs all three: an HTTP success status, a parsed JSON body and ok equal to
        // true. A 200 reply with ok false still throws, using the server's error text or the
        // status when error is blank.
        if (!reply.IsSuccess || json is null || JsonRead.Bool(json, "ok") != true)
            throw new IOException(
                $"storage/op {JsonRead.Str(payload, "op")}: HTTP {reply.Status} — {JsonRead.NonBlank(json, "error") ?? $"HTTP {reply.Status}"}");
        return json;
    }

    // ---------------------------------------------------------------
    // Позиция курьера и фото-подтверждение: отдельные ручки app.api, авторизация id-токеном вызывающего.
    // ---------------------------------------------------------------

    [GeneratedRegex("^([A-Za-z0-9-]{1,40})/pod/([A-Za-z0-9_-]{1,80})\\.jpg$")]
    private static partial Regex PodKey();

    /// <summary>
    /// Matches exactly three segments, couriers/{a}/{b}.track.json, with no slash inside the inner
    /// segments; it is tested before TrackKey.
    /// </summary>
    [GeneratedRegex("^couriers/[^/]+/[^/]+\\.track\\.json$")]
    private static partial Regex PresenceKey();

    /// <summary>
    /// The domain is 1–40 letters, digits or hyphens, and the order id is 1–80 letters, digits,
    /// underscores or hyphens. acme/A-17.track.json matches, while a.b/x.track.json does not.
    /// </summary>
    [GeneratedRegex("^([A-Za-z0-9-]{1,40})/([A-Za-z0-9_-]{1,80})\\.track\\.json$")]
    private static partial Regex TrackKey();

    /// <summary>
    /// Цель фото-подтверждения: ключ <c>{domain}/pod/{orderId}.jpg</c>; иначе null.
    /// </summary>
    internal static CourierTarget.Track? ProofPhotoTarget(string key)
    {
        // acme/pod/A-17.jpg gives Track(acme, A-17). A .jpeg or .JPG suffix, or an extra segment,
        // does not match, and the key falls through to normal routing.
        var m = PodKey().Match(key);
        return m.Success ? new CourierTarget.Track(m.Groups[1].Value, m.Groups[2].Value) : null;
    }

    /// <summary>
    /// Цель записи позиции: <c>couriers/{…}/{…}.track.json</c> → присутствие,
    /// <c>{domain}/{orderId}.track.json</c> → активная поездка; иначе null.
    /// </summary>
    internal static CourierTarget? CourierPositionTarget(string key)
    {
        // Presence yields a target that carries no domain or order id.
        if (PresenceKey().IsMatch(key))
            return new CourierTarget.Presence();
        var m = TrackKey().Match(key);
        return m.Success ? new CourierTarget.Track(m.Groups[1].Value, m.Groups[2].Value) : null;
    }

    private async Task PostCourierPositionAsync(CourierTarget target, string content, string contentType,
        string bucket, string key, CancellationToken ct)
    {
        if (contentType != Json)
            throw new StorageUnsupportedException(
                $"YC-контур: позиция курьера — только {Json} (запрошено {contentType}, {bucket}/{key})");

        JsonObject point;
        // Malformed JSON (JsonException) and valid non-object JSON, such as an array or null, both
        // become StorageUnsupportedException.
        try { point = JsonNode.Parse(content) as JsonObject
            ?? throw new StorageUnsupportedException($"YC-контур: позиция курьера не JSON-объект ({bucket}/{key})"); }
        catch (JsonException) { throw new StorageUnsupportedException($"YC-контур: позиция курьера не JSON-объект ({bucket}/{key})"); }

        var token = await _idToken(ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException("YcStorageGateway: нет id-токена — сессия не активна");
        // The body is {kind, point} for presence and {kind, domain, orderId, point} for a track.
        var body = new JsonObject
        {
            ["kind"] = target is CourierTarget.Track ? "track" : "presence",
        };
        if (target is CourierTarget.Track t) { body["domain"] = t.Domain; body["orderId"] = t.OrderId; }
        // The node was just parsed and has no parent, so it can be attached here without copying.
        body["point"] = point;

        var reply = await _http.PostJsonAsync(_base + CourierPositionPath, body, token, ct).ConfigureAwait(false);
        if (reply.IsSuccess) return;
        var json = reply.Json;
        // Cases: 404 with no error is unsupported, and 409 with an error is
        // CourierPositionRejectedException. A 401 with an error, any 5xx, or another 4xx without
        // an error becomes IOException carrying the error or at most 200 characters of the body.
        var error = JsonRead.NonBlank(json, "error");
        // Сервер без ручки (404 без error) — «не поддержано».
        if (error is null && reply.Status == 404)
            throw new StorageUnsupportedException(
                $"YC-контур: сервер не знает {CourierPositionPath} (ручка не выкачена) — {bucket}/{key}");
        // Бизнес-отказ (4xx с error, кроме 401) — типизированное исключение, а не общий IOException.
        if (error is not null && reply.Status is >= 400 and < 500 && reply.Status != 401)
            throw new CourierPositionRejectedException(error, reply.Status,
                $"courier/position {key}: HTTP {reply.Status} {error} {JsonRead.Str(json, "message")}");
        throw new IOException($"courier/position {key}: HTTP {reply.Status} — {error ?? Truncate(reply.Text)}");
    }

    private async Task PostProofPhotoAsync(CourierTarget.Track target, byte[] bytes, string contentType,
        string bucket, string key, CancellationToken ct)
    {
        // Only exactly image/jpeg is accepted; the bytes are sent unchanged as the request body.
        if (contentType != Jpeg)
            throw new StorageUnsupportedException(
                $"YC-контур: фото PoD — только {Jpeg} (запрошено {contentType}, {bucket}/{key})");

        var token = await _idToken(ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException("YcStorageGateway: нет id-токена — сессия не активна");
        // The domain and order id travel in the query string and are escaped, although the regex
        // already restricts them to letters, digits, hyphens and underscores.
        var path = $"{_base}{CourierPodPath}?domain={Uri.EscapeDataString(target.Domain)}"
            + $"&orderId={Uri.EscapeDataString(target.OrderId)}";
        var reply = await _http.SendAsync(System.Net.Http.HttpMethod.Post, path, bytes, Jpeg, token, ct: ct)
            .ConfigureAwait(false);
        if (reply.IsSuccess) return;
        var error = JsonRead.NonBlank(reply.Json, "error");
        // Unlike the position endpoint, every failure other than a 404 without error becomes
        // IOException; there is no separate rejection type.
        if (error is null && reply.Status == 404)
            throw new StorageUnsupportedException(
                $"YC-контур: сервер не знает {CourierPodPath} (ручка не выкачена) — {bucket}/{key}");
        throw new IOException($"courier/pod {key}: HTTP {reply.Status} — {error ?? Truncate(reply.Text)}");
    }

    /// <summary>
    /// Keeps server text in error messages to at most 200 characters.
    /// </summary>
    private static string Truncate(string s) => s.Length > 200 ? s[..200] : s;

    /// <summary>
    /// Closed set of routing results: Own holds the path relative to users/{sub}/, Foreign holds
    /// the full validated key, and Ingest holds the orders key unchanged.
    /// </summary>
    private abstract record Route
    {
        public sealed record Own(string Path) : Route;
        public sealed record Foreign(string Key) : Route;
        public sealed record Ingest(string Key) : Route;
    }

    /// <summary>
    /// Track also serves as the proof-photo target, since both carry a domain and an order id.
    /// </summary>
    internal abstract record CourierTarget
    {
        public sealed record Track(string Domain, string OrderId) : CourierTarget;
        public sealed record Presence : CourierTarget;
    }
}
