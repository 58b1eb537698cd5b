using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Auth.Net;
using Garvora.Core.Support;

namespace Garvora.Auth.Orders;

/// <summary>Ошибка ручки списка заказов: <see cref="Status"/> = 0 — сеть, &lt;0 — не вошли.</summary>
public sealed class OrdersListException(int status, string? code, string message, Exception? inner = null) : IOException(message, inner)
{
  /// <summary>HTTP-статус ответа; 0 в случае сетевой ошибки, -1 — нет сессии.</summary>
  public int Status { get; } = status;

  /// <summary>Код ошибки сервера (если пришёл в теле ответа).</summary>
  public string? Code { get; } = code;
}

/// <summary>Результат живого запроса списка заказов: свежий агрегат или «без изменений».</summary>
/// <remarks>
/// <b>Fresh</b> — все поля есть; <b>NotModified</b> — условный запрос прошёл, снимок не менялся (код 200).
/// </remarks>
public abstract record OrdersLiveResult
{
  /// <summary>
  /// The private constructor limits derived types to the two nested records, so the switch on the
  /// result covers every case.
  /// </summary>
  private OrdersLiveResult()
  {
  }

  /// <summary>Свежий агрегат: сервер вернул новый снимок.</summary>
  public sealed record Fresh(string? Etag, string OrdersText, IReadOnlyList<string> DeniedLocations) : OrdersLiveResult;

  /// <summary>Снимок не изменился (<c>notModified</c>): можно продолжать показывать кэш.</summary>
  public sealed record NotModified(string? Etag) : OrdersLiveResult;
}

/// <summary>
/// Ручка списка заказов: POST /admin/orders/list с телом <c>{"mode":"live"}</c> — прямой ответ агрегата <c>orders</c>.
/// </summary>
/// <remarks>
/// <list type="bullet">
/// <item><see cref="FetchAggregateTextAsync"/> — условный запрос с сохранённым ETag: на «снимок не изменился»
/// возвращается сохранённый снимок как есть. Владельцу при сетевом сбое, 404 или 502–504 отдаётся прямое чтение
/// агрегата (см. <see cref="OwnerMayFallBack"/>); сторонний ключ в этом случае получает ошибку.</item>
/// <item><see cref="PeekAggregateTextAgedAsync"/> — что сохранено локально и когда, без сети.</item>
/// </list>
/// Ключ хранилища строится из бакета данных, владельца и <c>sub</c> сессии — снимок одного аккаунта не попадает
/// в ответ для другого. Заголовок <c>Origin</c> ручка шлёт явно. Этот класс — конвейер запроса без UI.
/// </remarks>
public sealed class OrdersLiveList
{
  /// <summary>Путь ручки.</summary>
  public const string Path = "/admin/orders/list";

  /// <summary>Таймаут запроса списка заказов — 20 с.</summary>
  public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(20);

  /// <summary>
  /// The shared client is created on first use, and only when none is injected.
  /// </summary>
  private static readonly Lazy<AuthHttp> DefaultHttp = new(() => AuthHttp.CreateDefault());

  /// <summary>Префикс ключей снимка: <c>api:orders-list/live/{bucket}/{owner}/{sub}</c>.</summary>
  private const string KeyPrefix = "api:orders-list/live/";

  private readonly IOrdersListAuth _auth;
  private readonly IOrdersListStore _store;
  private readonly Func<CancellationToken, Task<string?>> _readAggregateDirect;
  private readonly AuthHttp _http;
  private readonly ICoreLog _log;
  private readonly SemaphoreSlim _gate = new(1, 1);

  /// <summary>Последний снимок в памяти: ключ, ETag и текст заказов.</summary>
  private volatile Snapshot? _memo;

  /// <param name="readAggregateDirect">Прямое чтение агрегата заказов — фоллбэк владельца при сбое живого запроса.</param>
  public OrdersLiveList(
    IOrdersListAuth auth,
    IOrdersListStore store,
    Func<CancellationToken, Task<string?>> readAggregateDirect,
    AuthHttp? http = null,
    ICoreLog? log = null)
  {
    _auth = auth;
    _store = store;
    _readAggregateDirect = readAggregateDirect;
    _http = http ?? DefaultHttp.Value;
    _log = log ?? NullCoreLog.Instance;
  }

  /// <summary>
  /// Условный запрос живого списка: тело <c>{"mode":"live","etag":"…"}</c> с сохранённым ETag — свежий снимок или
  /// <c>notModified</c>. Свежий снимок сохраняется под ключом; на <c>notModified</c> возвращается сохранённый как есть.
  /// </summary>
  /// <remarks>
  /// Владельцу при сбое живого запроса отдаётся прямое чтение агрегата; если оно разбирается как JSON-объект, оно
  /// сохраняется под тем же ключом без ETag — свежий ответ его вытеснит. Сторонний ключ фоллбэк не получает.
  /// </remarks>
  /// <exception cref="OrdersListException">Сеть, нет сессии, неуспешный HTTP-код или неверный ответ.</exception>
  public async Task<string?> FetchAggregateTextAsync(CancellationToken ct = default)
  {
    // Calls run one at a time, so reading the memo, posting and saving cannot interleave between
    // concurrent fetches.
    await _gate.WaitAsync(ct).ConfigureAwait(false);

    try
    {
      var key = await StoreKeyAsync(ct).ConfigureAwait(false);
      // The in-memory snapshot is reused only when its key matches the current account's key.
      // After an account switch it is ignored, and the stored copy for the new key is read
      // instead.
      var known = _memo is { } memo && memo.Key == key ? memo : await StoredSnapshotAsync(key, ct).ConfigureAwait(false);

      OrdersLiveResult result;
      try { result = await PostAsync(known?.Etag, ct).ConfigureAwait(false); }
      catch (OrdersListException e)
      {
        // If the staff check itself fails, IsStaffAsync reports staff. The fallback is then
        // refused and the original error is rethrown.
        if (!OwnerMayFallBack(await IsStaffAsync(ct).ConfigureAwait(false), e))
        {
          throw;
        }

        // Владелец при сети/404/502–504 получает прямое чтение агрегата вместо отказа.
        _log.Warn("ordersList", $"orders_list_fallback owner status={e.Status}", e);
        return await FallBackAsync(key, ct).ConfigureAwait(false);
      }

      switch (result)
      {
        case OrdersLiveResult.Fresh it:
          return await SaveAsync(key, it.Etag, it.OrdersText, ct).ConfigureAwait(false);

        // "Not modified" is trusted only when the server's ETag equals the stored one. A missing
        // local snapshot or a different ETag goes to the default branch.
        case OrdersLiveResult.NotModified notModified
          when known?.Etag is { } etag && etag == notModified.Etag:
          return await SaveAsync(key, etag, known.OrdersText, ct).ConfigureAwait(false);

        // The retry sends no ETag, so the server should return a full snapshot. If it answers "not
        // modified" again, that is reported as an error with status 200.
        default:
          // notModified без сохранённого снимка (реинсталл, смена аккаунта) — один чистый повтор вместо ошибки.
          result = await PostAsync(null, ct).ConfigureAwait(false);
          if (result is OrdersLiveResult.Fresh fresh)
          {
            return await SaveAsync(key, fresh.Etag, fresh.OrdersText, ct).ConfigureAwait(false);
          }

          throw new OrdersListException(200, "not_modified_without_etag", "orders list: notModified без etag");
      }
    }
    finally
    {
      _gate.Release();
    }
  }

  /// <summary>
  /// Сохранённый снимок своего ключа без сети и время его записи; <c>null</c> — ключ не получен или в хранилище
  /// по ключу нет разбираемого снимка.
  /// </summary>
  public async Task<(string OrdersText, long WrittenTicksUtc)?> PeekAggregateTextAgedAsync(CancellationToken ct = default)
  {
    string key;
    try
    {
      key = await StoreKeyAsync(ct).ConfigureAwait(false);
    }
    catch (Exception e) when (e is not OperationCanceledException)
    {
      return null;
    }

    // Only local storage is read here, never the network.
    if (await _store.PeekAgedAsync(key, ct).ConfigureAwait(false) is not { } aged)
    {
      return null;
    }

    // An envelope without an orders object counts as no snapshot.
    var snapshot = SnapshotOf(key, aged.Item1);
    return snapshot is null ? null : (snapshot.OrdersText, aged.Item2);
  }

  private async Task<Snapshot?> StoredSnapshotAsync(string key, CancellationToken ct)
  {
    var aged = await _store.PeekAgedAsync(key, ct).ConfigureAwait(false);
    // An entry that cannot be parsed acts as no snapshot, so the request is sent without an ETag.
    return aged is { } found ? SnapshotOf(key, found.Item1) : null;
  }

  private async Task<string?> FallBackAsync(string key, CancellationToken ct)
  {
    var raw = await _readAggregateDirect(ct).ConfigureAwait(false);
    // Only text that parses as a JSON object is cached. It is cached with a null ETag, so the next
    // live request is unconditional. Null or invalid text is still returned to the caller without
    // being cached.
    if (ParseObject(raw) != null)
    {
      await SaveAsync(key, null, raw!, ct).ConfigureAwait(false);
    }

    return raw;
  }

  private async Task<string> SaveAsync(string key, string? etag, string ordersText, CancellationToken ct)
  {
    // The memo is updated before the store write. A failed write (including EnvelopeOf rejecting
    // the text) is only logged, and the caller still gets the orders text.
    _memo = new Snapshot(key, etag, ordersText);
    try
    {
      await _store.PutAsync(key, EnvelopeOf(etag, ordersText), ct).ConfigureAwait(false);
    }
    catch (Exception e) when (e is not OperationCanceledException)
    {
      _log.Warn("ordersList", "snapshot save failed", e);
    }

    return ordersText;
  }

  private static Snapshot? SnapshotOf(string key, string? envelope)
  {
    var root = ParseObject(envelope);
    if (root?["orders"] is not JsonObject orders)
    {
      return null;
    }

    // An empty ETag in the envelope is treated as no ETag, so the next request goes out
    // unconditional.
    var etag = StringOf(root["etag"]) is { Length: > 0 } e ? e : null;
    return new Snapshot(key, etag, orders.ToJsonString());
  }

  private async Task<string> StoreKeyAsync(CancellationToken ct)
  {
    var bucket = await _auth.DataBucketAsync(ct).ConfigureAwait(false);
    var owner = await _auth.OwnerIdAsync(ct).ConfigureAwait(false);
    var sub = await _auth.UserSubAsync(ct).ConfigureAwait(false);
    return StoreKeyOf(bucket, owner, sub);
  }

  private async Task<bool> IsStaffAsync(CancellationToken ct)
  {
    try
    {
      var owner = await _auth.OwnerIdAsync(ct).ConfigureAwait(false);
      var sub = await _auth.UserSubAsync(ct).ConfigureAwait(false);
      // The caller counts as staff whenever the owner id and the session sub differ. Only the
      // owner's own session is not staff.
      return owner != sub;
    }
    catch (Exception e) when (e is not OperationCanceledException)
    {
      return true;
    }
  }

  private async Task<OrdersLiveResult> PostAsync(string? etag, CancellationToken ct)
  {
    string? token;
    try
    {
      token = await _auth.IdTokenAsync(ct).ConfigureAwait(false);
    }
    catch (Exception e) when (e is not OperationCanceledException)
    {
      // A failure to get the token is treated like having no session, so the call ends with status
      // -1, which never qualifies for the fallback.
      token = null;
    }

    if (string.IsNullOrWhiteSpace(token))
    {
      throw new OrdersListException(-1, "not_signed_in", "orders list: нет сессии");
    }

    var url = (await _auth.ApiBaseAsync(ct).ConfigureAwait(false)).TrimEnd('/') + Path;
    var headers = new Dictionary<string, string>();
    string? origin = null;
    try
    {
      origin = await _auth.OriginAsync(ct).ConfigureAwait(false);
    }
    catch (Exception e) when (e is not OperationCanceledException)
    {
      // Без Origin запрос уходит как есть.
    }

    if (!string.IsNullOrWhiteSpace(origin))
    {
      headers["Origin"] = origin.TrimEnd('/');
    }

    AuthReply reply;
    try
    {
      reply = await _http.SendAsync(
        HttpMethod.Post,
        url,
        Encoding.UTF8.GetBytes(LiveRequestBody(etag)),
        "application/json",
        token,
        headers,
        ct,
        RequestTimeout).ConfigureAwait(false);
    }
    catch (Exception e) when (AuthHttp.IsNetwork(e))
    {
      // Network failures use status 0, which the owner fallback accepts.
      throw new OrdersListException(0, null, "orders list: сеть — " + e.Message, e);
    }

    if (!reply.IsSuccess)
    {
      var code = ErrorCodeOf(reply.Text);
      _log.Warn("ordersList", $"POST {Path} -> HTTP {reply.Status} {code}", null);
      // The HTTP status is carried on the exception, so OwnerMayFallBack can allow 404 and
      // 502–504.
      throw new OrdersListException(reply.Status, code, $"orders list: HTTP {reply.Status}" + (code == null ? "" : " " + code));
    }

    return ParseLiveResponse(reply.Text);
  }

  /// <summary>Ключ снимка в хранилище для бакета, владельца и <c>sub</c> сессии.</summary>
  public static string StoreKeyOf(string dataBucket, string ownerId, string sub) => $"{KeyPrefix}{dataBucket}/{ownerId}/{sub}";

  /// <summary>Тело живого запроса: <c>{"mode":"live"}</c> и, если есть, <c>etag</c>.</summary>
  public static string LiveRequestBody(string? etag)
  {
    // The etag field is omitted when the value is null or empty, which makes the request
    // unconditional.
    var body = new JsonObject { ["mode"] = "live" };
    if (!string.IsNullOrEmpty(etag))
    {
      body["etag"] = etag;
    }

    return body.ToJsonString();
  }

  /// <summary>Разбор ответа ручки в <see cref="OrdersLiveResult"/>.</summary>
  /// <exception cref="OrdersListException">Ответ не JSON-объект или в нём нет <c>orders</c>.</exception>
  public static OrdersLiveResult ParseLiveResponse(string text)
  {
    var root = ParseObject(text) ?? throw new OrdersListException(200, "bad_response", "orders list: ответ не JSON");
    // An empty ETag becomes null, matching how stored envelopes are read.
    var etag = StringOf(root["etag"]) is { Length: > 0 } e ? e : null;

    // StringOf turns a JSON boolean true into "true", so both true and "true" mean "not modified".
    // In that case an orders field is not required.
    if (StringOf(root["notModified"]) == "true")
    {
      return new OrdersLiveResult.NotModified(etag);
    }

    if (root["orders"] is not JsonObject orders)
    {
      throw new OrdersListException(200, "bad_response", "orders list: в ответе нет orders");
    }

    var denied = new List<string>();
    // A missing scope or denied field gives an empty list. Entries that are not strings are kept
    // as their JSON text, and null entries are dropped.
    if ((root["scope"] as JsonObject)?["denied"] is JsonArray deniedArray)
    {
      foreach (var node in deniedArray)
      {
        if (StringOf(node) is { } location)
        {
          denied.Add(location);
        }
      }
    }

    return new OrdersLiveResult.Fresh(etag, orders.ToJsonString(), denied);
  }

  /// <summary>Обёртка снимка для хранилища: <c>{"etag":…,"orders":{…}}</c>.</summary>
  public static string EnvelopeOf(string? etag, string ordersText)
  {
    // This throws on text that is not a JSON object. SaveAsync catches and logs the throw.
    var orders = ParseObject(ordersText) ?? throw new ArgumentException("orders: не JSON-объект", nameof(ordersText));
    var envelope = new JsonObject();
    if (etag != null)
    {
      envelope["etag"] = etag;
    }

    envelope["orders"] = orders;
    return envelope.ToJsonString();
  }

  /// <summary>
  /// Фоллбэк разрешён только владельцу (не сотруднику) и только при сетевой ошибке, 404 или 502–504.
  /// </summary>
  public static bool OwnerMayFallBack(bool isStaff, OrdersListException e) =>
    !isStaff && (e.Status is 0 or 404 || e.Status is >= 502 and <= 504);

  private static string? ErrorCodeOf(string? text)
  {
    var root = ParseObject(text);
    // The first of error, code and message that is present is used. A non-JSON body gives null.
    return StringOf(root?["error"] ?? root?["code"] ?? root?["message"]);
  }

  private static JsonObject? ParseObject(string? text)
  {
    if (text is null)
    {
      return null;
    }

    try
    {
      return JsonNode.Parse(text) as JsonObject;
    }
    catch (JsonException)
    {
      return null;
    }
  }

  /// <summary>
  /// Strings are returned unquoted. Numbers and booleans come back as their JSON text, for example
  /// 5 becomes "5" and true becomes "true". Null, objects and arrays give null.
  /// </summary>
  private static string? StringOf(JsonNode? node) => node is JsonValue value
    ? value.GetValueKind() switch
    {
      JsonValueKind.String => value.GetValue<string>(),
      JsonValueKind.Undefined or JsonValueKind.Null => null,
      _ => value.ToJsonString(),
    }
    : null;

  /// <summary>Снимок в памяти: ключ хранилища, ETag и текст заказов.</summary>
  private sealed record Snapshot(string Key, string? Etag, string OrdersText);
}
