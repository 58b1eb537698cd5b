using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Auth.Net;
using Garvora.Core.Cache;
using Garvora.Core.Support;

namespace Garvora.Auth.Orders;

/// <summary>
/// Загрузка списка заказов из облака (<c>POST /admin/orders/list</c> с <c>mode:"live"</c>).
/// <see cref="FetchAggregateTextAsync"/> отдаёт текст заказов для формы,
/// <see cref="PeekAggregateTextAgedAsync"/> — сохранённый вид и его возраст для мгновенного показа.
/// </summary>
/// <remarks>
/// SWR-память в хранилище: ключ <c>api:orders-list/live/{dataBucket}/{ownerId}/{sub}</c>,
/// значение — JSON <c>{"etag":"…","orders":{…}}</c> (<see cref="EnvelopeOf"/>).
///
/// Заголовки: токен, <c>Content-Type</c> и, если известен, <c>Origin</c>; таймаут —
/// <see cref="RequestTimeout"/>. Ошибочный HTTP-ответ — <see cref="OrdersListException"/>
/// со статусом и разобранным кодом ошибки.
/// </remarks>
public sealed class OrdersLiveList
{
    /// <summary>API-путь списка заказов.</summary>
    public const string Path = "/admin/orders/list";

    /// <summary>Таймаут запроса к облаку.</summary>
    public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Created once on first use and shared by every instance built without an explicit transport.
    /// </summary>
    private static readonly Lazy<AuthHttp> DefaultHttp =
        new(static () => AuthHttp.CreateDefault());

    private const string KeyPrefix = "api:orders-list/live/";

    private readonly IOrdersListAuth _auth;
    private readonly IOrdersListStore _store;
    private readonly Func<CancellationToken, Task<string>> _readAggregateDirect;
    private readonly AuthHttp _http;
    private readonly ICoreLog _log;
    /// <summary>
    /// Serialises FetchAggregateTextAsync so that reading the known etag, posting and saving happen
    /// as one step per call. PeekAggregateTextAgedAsync does not take it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Set only by SaveAsync. It is used only when its Key matches the current key, so a change of
    /// bucket, owner or account falls back to the store entry.
    /// </summary>
    private volatile Snapshot? _memo;

    /// <param name="auth">Облако, токен, ключ хранилища и владелец.</param>
    /// <param name="store">Хранилище SWR-памяти.</param>
    /// <param name="readAggregateDirect">
    /// Прямое чтение снимка для владельца; используется, когда облако не ответило.
    /// </param>
    /// <param name="http">Транспорт — общая политика <see cref="AuthHttp"/>; по умолчанию
    /// <see cref="AuthHttp.CreateDefault"/>.</param>
    public OrdersLiveList(
        IOrdersListAuth auth, IOrdersListStore store,
        Func<CancellationToken, Task<string>> readAggregateDirect,
        AuthHttp? http = null, ICoreLog? log = null)
    {
        _auth = auth;
        _store = store;
        _readAggregateDirect = readAggregateDirect;
        _http = http ?? DefaultHttp.Value;
        _log = log ?? NullCoreLog.Instance;
    }

    /// <summary>
    /// Текст заказов для формы. Если известен сохранённый etag, запрос условный; 304
    /// сводится к сохранённому тексту, новый ответ переезжает в память и в хранилище.
    /// Если 304 не совпал с сохранённым etag — один безусловный повтор.
    /// Откат: если облако не ответило (<see cref="OwnerMayFallBack"/>) и сессия владельца,
    /// текст берётся из прямого чтения снимка; у сотрудника ошибка пробрасывается.
    /// </summary>
    public async Task<string> FetchAggregateTextAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Recomputed on every call so that a session switch never reuses another account's
            // etag or text.
            var key = await StoreKeyAsync(ct).ConfigureAwait(false);
            var known = _memo;
            if (known is null || known.Key != key)
                known = await StoredSnapshotAsync(key, ct).ConfigureAwait(false);

            OrdersLiveResult result;
            try
            {
                // With no known etag the body carries no etag field, so the reply must contain the
                // full orders.
                result = await PostAsync(known?.Etag, ct).ConfigureAwait(false);
            }
            catch (OrdersListException e)
            {
                // Only an owner with status 0, 404 or 502–504 falls back. Staff, and sessions
                // whose role cannot be read (IsStaffAsync returns true), get the exception.
                if (!OwnerMayFallBack(await IsStaffAsync(ct).ConfigureAwait(false), e)) throw;
                _log.Warn("ordersList", $"orders_list_fallback owner status={e.Status}", e);
                // The raw text is returned even when it is not a JSON object; it is then simply
                // not cached.
                return await FallBackAsync(key, ct).ConfigureAwait(false);
            }

            switch (result)
            {
                case OrdersLiveResult.Fresh fresh:
                    // A Fresh reply without an etag is saved without one, so the next call is
                    // unconditional.
                    return await SaveAsync(key, fresh.Etag, fresh.OrdersText, ct).ConfigureAwait(false);
                // A 304 counts only when it echoes the etag that was sent. The known text is then
                // saved again, which renews its age in the store.
                case OrdersLiveResult.NotModified nm
                    when known?.Etag is { } etag && etag == nm.Etag:
                    return await SaveAsync(key, etag, known.OrdersText, ct).ConfigureAwait(false);
                // Reached for a NotModified with no known etag or a different one. One
                // unconditional retry is made; anything but Fresh is an error.
                default:
                    // Безусловный повтор: сохранённый etag не подходит к ответу 304.
                    result = await PostAsync(null, ct).ConfigureAwait(false);
                    if (result is OrdersLiveResult.Fresh second)
                        return await SaveAsync(key, second.Etag, second.OrdersText, ct).ConfigureAwait(false);
                    // Status 200 marks a reply that was delivered but unusable, so
                    // OwnerMayFallBack never allows a fallback for it.
                    throw new OrdersListException(200, "not_modified_without_etag",
                        "orders list: notModified без etag");
            }
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Последний сохранённый текст и его возраст для SWR-показа; без сессии, без записи
    /// или с битой записью — <c>null</c>, вызывающий переходит к
    /// <see cref="FetchAggregateTextAsync"/>.
    /// </summary>
    public async Task<(string Text, long AgeMs)?> PeekAggregateTextAgedAsync(
        CancellationToken ct = default)
    {
        string key;
        try { key = await StoreKeyAsync(ct).ConfigureAwait(false); }
        catch (Exception e) when (e is not OperationCanceledException) { return null; }
        var peeked = await _store.PeekAgedAsync(key, ct).ConfigureAwait(false);
        if (peeked is not { } aged) return null;
        var snap = SnapshotOf(key, aged.Envelope);
        // A peek never updates _memo; only a fetch does.
        return snap is null ? null : (snap.OrdersText, aged.AgeMs);
    }

    /// <summary>Разбор сохранённого значения SWR-кэша; битое — пусто (холодный заход).</summary>
    private async Task<Snapshot?> StoredSnapshotAsync(string key, CancellationToken ct)
    {
        var peeked = await _store.PeekAgedAsync(key, ct).ConfigureAwait(false);
        return peeked is { } aged ? SnapshotOf(key, aged.Envelope) : null;
    }

    /// <summary>Владельцу: снимок прямым чтением; если парсится — в память и в SWR без etag.</summary>
    private async Task<string> FallBackAsync(string key, CancellationToken ct)
    {
        var raw = await _readAggregateDirect(ct).ConfigureAwait(false);
        // Only a JSON object is saved, because EnvelopeOf throws ArgumentException for anything
        // else.
        if (ParseObject(raw) is not null)
            await SaveAsync(key, null, raw, ct).ConfigureAwait(false);
        return raw;
    }

    private async Task<string> SaveAsync(string key, string? etag, string ordersText, CancellationToken ct)
    {
        // Memory is updated before the store write, so the new etag is used within this process
        // even if the write fails.
        _memo = new Snapshot(key, etag, ordersText);
        try
        {
            await _store.PutAsync(key, EnvelopeOf(etag, ordersText), ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // A failed store write is logged, not thrown; the text that was fetched is still
            // returned.
            _log.Warn("ordersList", "snapshot save failed", e);
        }
        return ordersText;
    }

    /// <summary>
    /// Снимок из сохранённого значения; <c>null</c> — битый JSON или без объекта
    /// <c>orders</c>.
    /// </summary>
    private static Snapshot? SnapshotOf(string key, string envelope)
    {
        var env = ParseObject(envelope);
        if (env?["orders"] is not JsonObject o) return null;
        var etag = StringOf(env["etag"]);
        // An empty etag is read back as null so it is never sent as a condition. Orders are
        // re-serialised compactly.
        return new Snapshot(key, etag is { Length: > 0 } ? etag : null,
            o.ToJsonString(new JsonSerializerOptions { WriteIndented = false }));
    }

    /// <summary>Ключ SWR-памяти: бакет, владелец и учётка сессии.</summary>
    private async Task<string> StoreKeyAsync(CancellationToken ct)
    {
        var bucket = await _auth.DataBucketAsync(ct).ConfigureAwait(false);
        var owner = await _auth.OwnerIdAsync(ct).ConfigureAwait(false);
        var sub = await _auth.UserSubAsync(ct).ConfigureAwait(false);
        // Including sub gives the owner and each staff account on the same owner separate entries.
        return StoreKeyOf(bucket, owner!, sub!);
    }

    private async Task<bool> IsStaffAsync(CancellationToken ct)
    {
        try
        {
            var owner = await _auth.OwnerIdAsync(ct).ConfigureAwait(false);
            var sub = await _auth.UserSubAsync(ct).ConfigureAwait(false);
            // The owner's own account has sub equal to the owner id; any other account counts as
            // staff.
            return owner != sub;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return true; // область неизвестна — считаем сотрудником
        }
    }

    // --- клиент: транспорт ---

    /// <summary>Один POST; успех — разбор ответа, иначе — <see cref="OrdersListException"/> с кодом ответа.</summary>
    private async Task<OrdersLiveResult> PostAsync(string? etag, CancellationToken ct)
    {
        var reply = await SendAsync(LiveRequestBody(etag), ct).ConfigureAwait(false);
        if (!reply.IsSuccess)
        {
            // Null when the body is not a JSON object or has none of error, code or message.
            var code = ErrorCodeOf(reply.Text);
            _log.Warn("ordersList", $"POST {Path} -> HTTP {reply.Status} {code}");
            throw new OrdersListException(
                reply.Status, code, $"orders list: HTTP {reply.Status}{(code is null ? "" : " " + code)}");
        }
        // A 2xx reply with a bad body still throws, with status 200.
        return ParseLiveResponse(reply.Text);
    }

    /// <summary>
    /// Контактные данные одного заказа: <c>mode: "pii"</c> на том же <c>POST
    /// /admin/orders/list</c>, без сохранения. Ошибка HTTP пишется в журнал, сбой — <c>null</c>.
    /// </summary>
    public async Task<JsonObject?> FetchOrderPiiAsync(
        string domain, string orderId, CancellationToken ct = default)
    {
        try
        {
            // Contact details bypass _memo, the store and the gate.
            var reply = await SendAsync(PiiRequestBody(domain, orderId), ct).ConfigureAwait(false);
            if (reply.IsSuccess) return ParsePiiResponse(reply.Text);
            _log.Warn("ordersList", $"POST {Path} pii -> HTTP {reply.Status} {ErrorCodeOf(reply.Text)}");
            return null;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>Тело запроса контактных данных: домен и номер заказа в верхнем регистре.</summary>
    public static string PiiRequestBody(string domain, string orderId)
    {
        // Invariant casing keeps the result independent of the current culture: "ab12" becomes
        // "AB12".
        var body = new JsonObject
        {
            ["mode"] = "pii",
            ["domain"] = domain.ToUpperInvariant(),
            ["orderId"] = orderId.ToUpperInvariant(),
        };
        return body.ToJsonString(new JsonSerializerOptions { WriteIndented = false });
    }

    /// <summary>
    /// Объект <c>data</c> ответа при <c>found:true</c>; иначе — <c>null</c>. Возвращается
    /// копия дерева.
    /// </summary>
    public static JsonObject? ParsePiiResponse(string text)
    {
        // found matches both JSON true and the string "true", because StringOf turns true into its
        // JSON text "true". The clone detaches data from the parsed body.
        var body = ParseObject(text);
        return body is not null && StringOf(body["found"]) == "true"
            && body["data"] is JsonObject data ? (JsonObject)data.DeepClone() : null;
    }

    /// <summary>
    /// Один запрос к облаку: токен <see cref="IOrdersListAuth.IdTokenAsync"/>, тело и
    /// транспорт — <see cref="AuthHttp.SendAsync"/>. Нет токена —
    /// <see cref="OrdersListException"/> со статусом <c>-1</c>, сетевой сбой — со статусом <c>0</c>.
    /// </summary>
    private async Task<AuthReply> SendAsync(string body, CancellationToken ct)
    {
        string? token;
        // A failure to get the token is treated like having no token. Status -1 is outside
        // OwnerMayFallBack, so it never triggers a fallback.
        try { token = await _auth.IdTokenAsync(ct).ConfigureAwait(false); }
        catch (Exception e) when (e is not OperationCanceledException) { token = null; }
        if (string.IsNullOrWhiteSpace(token))
            throw new OrdersListException(-1, "not_signed_in", "orders list: нет сессии");
        var baseUrl = await _auth.ApiBaseAsync(ct).ConfigureAwait(false);
        // Trimming prevents a base that ends in '/' from producing a double slash before the path.
        var url = baseUrl.TrimEnd('/') + Path;

        var headers = new Dictionary<string, string>();
        string? origin = null;
        // Origin is optional: a failure to read it only drops the header.
        try { origin = await _auth.OriginAsync(ct).ConfigureAwait(false); }
        catch (Exception e) when (e is not OperationCanceledException) { }
        if (!string.IsNullOrWhiteSpace(origin))
            headers["Origin"] = origin!.TrimEnd('/');
        try
        {
            return await _http.SendAsync(
                HttpMethod.Post, url, Encoding.UTF8.GetBytes(body), "application/json",
                token!, headers, ct, RequestTimeout, false).ConfigureAwait(false);
        }
        catch (Exception e) when (AuthHttp.IsNetwork(e))
        {
            // Status 0 marks a network failure, one of the statuses that lets an owner fall back.
            throw new OrdersListException(0, null, "orders list: сеть — " + e.Message, e);
        }
    }

    // --- чистые части ---

    /// <summary>Ключ записи SWR-памяти.</summary>
    public static string StoreKeyOf(string dataBucket, string ownerId, string sub) =>
        $"{KeyPrefix}{dataBucket}/{ownerId}/{sub}";

    /// <summary>
    /// Тело запроса загрузки: <c>{"mode":"live"}</c> и <c>etag</c>, когда он есть.
    /// Без etag ключа <c>etag</c> нет вовсе.
    /// </summary>
    public static string LiveRequestBody(string? etag)
    {
        var body = new JsonObject { ["mode"] = "live" };
        // An empty etag is treated as absent too.
        if (!string.IsNullOrEmpty(etag)) body["etag"] = etag;
        return body.ToJsonString(new JsonSerializerOptions { WriteIndented = false });
    }

    /// <summary>
    /// Разбор ответа облака: <c>notModified:true</c> или <c>{etag,orders,scope}</c>;
    /// из <c>scope.denied</c> берутся строки, <c>orders</c> — как пришёл. Без объекта
    /// <c>orders</c> — ошибка.
    /// </summary>
    public static OrdersLiveResult ParseLiveResponse(string text)
    {
        var body = ParseObject(text) ?? throw new OrdersListException(
            200, "bad_response", "orders list: ответ не JSON");
        string? etag = StringOf(body["etag"]);
        if (etag is { Length: 0 }) etag = null;
        // notModified is checked before orders, so a 304-style reply needs no orders object.
        if (StringOf(body["notModified"]) == "true") return new OrdersLiveResult.NotModified(etag);
        if (body["orders"] is not JsonObject orders)
            throw new OrdersListException(200, "bad_response", "orders list: в ответе нет orders");
        var scope = new List<string>();
        // Null entries are skipped and non-strings keep their JSON text: ["a", 5, null] gives
        // ["a", "5"].
        if (body["scope"] is JsonObject sc && sc["denied"] is JsonArray denied)
            foreach (var node in denied)
                if (StringOf(node) is { } s) scope.Add(s);
        return new OrdersLiveResult.Fresh(etag, orders.ToJsonString(
            new JsonSerializerOptions { WriteIndented = false }), scope);
    }

    /// <summary>
    /// Содержимое записи хранилища: <c>{"etag":"…","orders":{…}}</c>; без etag ключа
    /// <c>etag</c> нет. Бросает <see cref="ArgumentException"/>, если текст заказов — не JSON-объект.
    /// </summary>
    public static string EnvelopeOf(string? etag, string ordersText)
    {
        var orders = ParseObject(ordersText)
            ?? throw new ArgumentException("orders: не JSON-объект", nameof(ordersText));
        var env = new JsonObject();
        // An empty etag is written as-is; SnapshotOf turns it back into null on read.
        if (etag is not null) env["etag"] = etag;
        env["orders"] = orders;
        return env.ToJsonString(new JsonSerializerOptions { WriteIndented = false });
    }

    /// <summary>
    /// Можно ли владельцу перейти к прямому чтению при провале облака: статус <c>0</c>
    /// (сеть, таймаут), 404 или 502–504. Сотруднику — никогда; любой другой статус —
    /// ошибка как есть.
    /// </summary>
    public static bool OwnerMayFallBack(bool isStaff, OrdersListException e) =>
        !isStaff && e.Status is 0 or 404 or (>= 502 and <= 504);

    /// <summary>
    /// Код ошибки из тела ответа: <c>error</c>, иначе <c>code</c>, иначе <c>message</c>.
    /// </summary>
    private static string? ErrorCodeOf(string? text)
    {
        var body = ParseObject(text);
        // A present JSON null also falls through to the next field. A numeric code becomes text,
        // so 42 becomes "42".
        var n = body?["error"] ?? body?["code"] ?? body?["message"];
        return StringOf(n);
    }

    /// <summary>Разбор JSON-объекта; массив или не-JSON — <c>null</c>.</summary>
    private static JsonObject? ParseObject(string? text)
    {
        try { return JsonNode.Parse(text!) as JsonObject; }
        catch (JsonException) { return null; }
    }

    /// <summary>Строка — как есть, null — <c>null</c>, прочие значения — их JSON-текст.</summary>
    private static string? StringOf(JsonNode? n) => n is JsonValue v
        ? v.GetValueKind() switch
        {
            JsonValueKind.String => v.GetValue<string>(),
            JsonValueKind.Undefined or JsonValueKind.Null => null,
            _ => v.ToJsonString(),
        }
        : null;

    /// <summary>Сохранённый ответ облака для одной области и сессии.</summary>
    private sealed record Snapshot(string Key, string? Etag, string OrdersText);
}
