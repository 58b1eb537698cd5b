using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Auth.Net;
using Garvora.Auth.Orders;

namespace Garvora.Business.Orders;

/// <summary>Журнал заказов: постраничное чтение заказов за период через <c>POST /admin/orders/list</c>. Первая страница сохраняется в хранилище. Её отдают, когда нет сети или шлюз отвечает 502–504.</summary>
public sealed class OrdersHistoryRepository : IOrdersHistorySource
{
	private readonly IOrdersListAuth _auth;

	/// <summary>Хранилище для кеша первой страницы; без него кеша нет.</summary>
	private readonly IOrdersListStore? _store;

	/// <summary>Транспорт запросов к серверу.</summary>
	private readonly AuthHttp? _http;

	/// <summary>Подменённая отправка тела запроса; если задана, транспорт и сессия не используются.</summary>
	private readonly Func<string, CancellationToken, Task<(int Status, string Text)>>? _post;

	/// <summary>Часовой пояс заведения; без него берётся пояс устройства.</summary>
	private readonly Func<TimeZoneInfo>? _zone;

	/// <summary>Часы для построения окна периода.</summary>
	private readonly TimeProvider _clock;

	/// <summary>
	/// When post is given, it replaces token lookup and transport. Without post, http must be set,
	/// or every send throws InvalidOperationException.
	/// </summary>
	public OrdersHistoryRepository(IOrdersListAuth auth, IOrdersListStore? store, AuthHttp? http, Func<string, CancellationToken, Task<(int Status, string Text)>>? post = null, TimeProvider? clock = null, Func<TimeZoneInfo>? zone = null)
	{
		_auth = auth;
		this._store = store;
		this._http = http;
		this._post = post;
		this._zone = zone;
		_clock = clock ?? TimeProvider.System;
	}

	/// <summary>Окно периода запроса на текущий момент.</summary>
	public HistoryWindow WindowFor(HistoryQuery q) => OrdersHistoryCodec.Window(q.Range, _clock.GetUtcNow(), _zone?.Invoke() ?? TimeZoneInfo.Local);

	/// <summary>Страница истории. Первая страница без поиска по телефону сохраняется в кеш. Если нет сети или шлюз ответил 502–504, отдаётся сохранённая копия.</summary>
	public async Task<Loaded> LoadAsync(HistoryQuery q, HistoryWindow w, string? cursor, CancellationToken ct = default)
	{
		var body = OrdersHistoryCodec.RequestBody(q, w, cursor).ToJsonString();
		// Phone searches never count as a first page, so they are neither cached nor served from
		// the cache.
		var first = string.IsNullOrWhiteSpace(cursor) && string.IsNullOrWhiteSpace(q.Phone);

		int status;
		string text;
		try
		{
			(status, text) = await SendAsync(body, ct).ConfigureAwait(false);
		}
		catch (HistoryException e) when (first && e.Status == 0)
		{
			if (await CachedAsync(q, ct).ConfigureAwait(false) is { } cached)
			{
				return cached;
			}

			throw;
		}

		if (status is < 200 or > 299)
		{
			// The code is read before the cache check, so the thrown error carries the server's
			// reason.
			var reason = OrdersHistoryCodec.ErrorCodeOf(text);

			// При сбое шлюза на первой странице лучше показать сохранённую копию.
			if (first && status is >= 502 and <= 504 && await CachedAsync(q, ct).ConfigureAwait(false) is { } cached)
			{
				return cached;
			}

			throw new HistoryException(status, reason, $"history: HTTP {status}" + (reason == null ? "" : " " + reason));
		}

		// Parse throws on a bad body before the cache write, so a broken response never replaces a
		// stored copy.
		var page = OrdersHistoryCodec.Parse(text);
		// Ошибка записи в кеш не мешает отдать ответ.
		if (first && _store != null)
		{
			try
			{
				var b = _store;
				// The raw text is stored, so a cached copy goes through the same Parse as a fresh
				// one.
				await b.PutAsync(await StoreKeyAsync(q, ct).ConfigureAwait(false), text, ct).ConfigureAwait(false);
			}
			catch (Exception ex) when (ex is not OperationCanceledException)
			{
			}
		}

		return new Loaded(page, null);
	}

	/// <summary>Сохранённый ответ первой страницы для тех же параметров; null, если его нет или его не удалось прочитать.</summary>
	private async Task<Loaded?> CachedAsync(HistoryQuery q, CancellationToken ct)
	{
		if (_store == null)
		{
			return null;
		}

		try
		{
			var b = _store;
			// A stored copy that fails to parse is treated as absent, and the caller raises its
			// own error.
			if (await b.PeekAgedAsync(await StoreKeyAsync(q, ct).ConfigureAwait(false), ct).ConfigureAwait(false) is not { } aged)
			{
				return null;
			}

			return new Loaded(OrdersHistoryCodec.Parse(aged.Item1), aged.Item2);
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			return null;
		}
	}

	/// <summary>Ключ кеша складывается из бакета данных, владельца, пользователя и ключа запроса.</summary>
	private async Task<string> StoreKeyAsync(HistoryQuery q, CancellationToken ct)
	{
		var bucket = await _auth.DataBucketAsync(ct).ConfigureAwait(false);
		var owner = await _auth.OwnerIdAsync(ct).ConfigureAwait(false);
		var user = await _auth.UserSubAsync(ct).ConfigureAwait(false);
		// A copy is found only under the same bucket, owner and user that saved it.
		return "api:orders-list/history/" + bucket + "/" + owner + "/" + user + "/" + q.CacheKey;
	}

	private async Task<(int Status, string Text)> SendAsync(string body, CancellationToken ct)
	{
		if (_post != null)
		{
			return await _post(body, ct).ConfigureAwait(false);
		}

		string? token;
		try
		{
			// A failed token lookup is treated like a missing token and ends as status -1, a
			// session failure.
			token = await _auth.IdTokenAsync(ct).ConfigureAwait(false);
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			token = null;
		}

		if (string.IsNullOrWhiteSpace(token))
		{
			throw new HistoryException(-1, "not_signed_in", "history: нет сессии");
		}

		var url = (await _auth.ApiBaseAsync(ct).ConfigureAwait(false)).TrimEnd('/') + "/admin/orders/list";

		var headers = new Dictionary<string, string>();
		try
		{
			var origin = await _auth.OriginAsync(ct).ConfigureAwait(false);
			if (!string.IsNullOrWhiteSpace(origin))
			{
				headers["Origin"] = origin.TrimEnd('/');
			}
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			// Запрос уходит и без заголовка Origin.
		}

		var http = _http ?? throw new InvalidOperationException("history: нет транспорта");
		try
		{
			var reply = await http.SendAsync(
				HttpMethod.Post, url,
				Encoding.UTF8.GetBytes(body), "application/json",
				token, headers,
				ct, TimeSpan.FromSeconds(25)).ConfigureAwait(false);
			return (reply.Status, reply.Text);
		}
		catch (Exception ex) when (AuthHttp.IsNetwork(ex))
		{
			// Network errors become status 0, which enables the cache fallback in LoadAsync and
			// maps to Offline. Other errors propagate unchanged.
			throw new HistoryException(0, "network_error", "history: сеть — " + ex.Message);
		}
	}

	/// <summary>Загруженная страница. Для копии из кеша здесь лежит момент её сохранения; null означает свежий ответ.</summary>
	public sealed record Loaded(HistoryPage Page, long? CachedAtMs);
}
