using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Models;

namespace Garvora.Business.Orders;

/// <summary>История заказов без сети и без состояния экрана. Здесь строится окно за период, тело запроса и разбор ответа сервера. Здесь же склейка страниц, поиск по номеру и сумма за период. Сеть лежит в OrdersHistoryRepository.</summary>
public static class OrdersHistoryCodec
{
	/// <summary>Размер страницы, который запрашивается у сервера.</summary>
	public const int PageLimit = 100;

	/// <summary>Статусы, которые не входят в сумму за период.</summary>
	public static readonly IReadOnlySet<string> ExcludedFromTotal =
		new HashSet<string> { "cancelled", "rejected", "superseded" };

	/// <summary>Статусы закрытых заказов.</summary>
	public static readonly IReadOnlySet<string> ClosedStatuses = new HashSet<string>
	{
		"completed", "paid", "cancelled", "rejected", "superseded",
	};

	// Начало дня в часовом поясе заведения, а не устройства.
	private static DateTimeOffset StartOf(DateTime date, TimeZoneInfo zone)
	{
		// Marking the date Unspecified makes GetUtcOffset treat it as wall-clock time in the venue
		// zone, so each day gets its own offset. At UTC+3, local midnight becomes 21:00 UTC of the
		// previous day.
		var walled = DateTime.SpecifyKind(date.Date, DateTimeKind.Unspecified);
		return new DateTimeOffset(walled, zone.GetUtcOffset(walled)).ToUniversalTime();
	}

	/// <summary>Окно периода вокруг момента. «Вчера» ограничено с обеих сторон: до начала сегодняшнего дня, и этот конец исключительный. «Сегодня» и «последние N дней» ограничены только началом. Дни считаются по календарю заведения.</summary>
	public static HistoryWindow Window(HistoryRange range, DateTimeOffset now, TimeZoneInfo zone)
	{
		// The calendar day is taken in the venue zone, not in UTC. At UTC+3, 23:30 UTC is already
		// 02:30 of the next local day.
		var local = TimeZoneInfo.ConvertTime(now, zone);
		var day = local.Date;
		var todayStart = StartOf(day, zone);

		return range switch
		{
			HistoryRange.Today => new HistoryWindow(todayStart, null),
			HistoryRange.Yesterday => new HistoryWindow(StartOf(day.AddDays(-1), zone), todayStart),
			_ => new HistoryWindow(StartOf(day.AddDays(-(HistoryWire.Days(range) - 1)), zone), null),
		};
	}

	/// <summary>Момент в том же строковом виде, что и у остальных запросов к серверу.</summary>
	public static string Iso(DateTimeOffset at) => StorePauseCodec.FormatInstant(at);

	/// <summary>Тело запроса. В него идёт только то, что задано. Статус и телефон фильтруются на сервере, чтобы постраничность их не обрезала.</summary>
	public static JsonObject RequestBody(HistoryQuery q, HistoryWindow w, string? cursor, int limit = PageLimit)
	{
		// JsonObject keeps insertion order, so keys go out in the order they are added here.
		var o = new JsonObject { ["mode"] = "history" };

		// Заведение передаётся, только если оно выбрано.
		if (!string.IsNullOrWhiteSpace(q.LocationId))
		{
			o["locationIds"] = new JsonArray(q.LocationId!);
		}

		o["from"] = Iso(w.From);
		if (w.To is { } to)
		{
			o["to"] = Iso(to);
		}

		o["timeField"] = "created"; // «была открыта в этот период», не «закрылась»

		// If the filter yields no codes, the body has no status key at all.
		var codes = HistoryWire.Codes(q.Status);
		if (codes is { Count: > 0 })
		{
			o["status"] = new JsonArray(codes.Select(c => (JsonNode?)c).ToArray());
		}

		if (!string.IsNullOrWhiteSpace(cursor))
		{
			o["cursor"] = cursor;
		}

		o["limit"] = limit;

		if (!string.IsNullOrWhiteSpace(q.Phone))
		{
			o["phone"] = q.Phone;
		}

		return o;
	}

	/// <summary>
	/// Empty strings, JSON null, objects and arrays all read as null, so callers see only absent or
	/// non-empty text.
	/// </summary>
	private static string? Str(JsonObject o, string k) =>
		o[k] is JsonValue v && Text(v) is { Length: > 0 } s ? s : null;

	private static string? Text(JsonValue v) => v.GetValueKind() switch
	{
		JsonValueKind.String => v.GetValue<string>(),
		// Число отдаётся так, как оно записано в ответе, без прохода через double.
		JsonValueKind.Number => v.ToJsonString(),
		JsonValueKind.True => "true",
		JsonValueKind.False => "false",
		_ => null,
	};

	/// <summary>
	/// Both JSON true and the string "true" count as true. Anything else, including a missing key,
	/// is false.
	/// </summary>
	private static bool Bool(JsonObject o, string k) => o[k] is JsonValue v && Text(v) == "true";

	/// <summary>
	/// A string holding a number is parsed with the invariant culture. A missing or unreadable
	/// total counts as 0.
	/// </summary>
	private static double Num(JsonNode? n) =>
		n is JsonValue v && v.GetValueKind() == JsonValueKind.Number
			? v.GetValue<double>()
			: n is JsonValue sv && double.TryParse(Text(sv), NumberStyles.Float, CultureInfo.InvariantCulture, out double d)
				? d : 0;

	/// <summary>
	/// A fractional or out-of-range number fails both branches and becomes 0. For example, 2.5
	/// gives 0.
	/// </summary>
	private static int Int(JsonNode? n) =>
		n is JsonValue v && v.GetValueKind() == JsonValueKind.Number && v.TryGetValue(out int x)
			? x
			: n is JsonValue sv && int.TryParse(Text(sv), NumberStyles.Integer, CultureInfo.InvariantCulture, out int d)
				? d : 0;

	/// <summary>Разбор ответа. Строки без id пропускаются и не роняют разбор. Без rows ответ принимается только тогда, когда сервер сообщил об отсутствии индекса.</summary>
	public static HistoryPage Parse(string text)
	{
		JsonObject? root;
		// Invalid JSON and valid JSON that is not an object end in the same error. Status 200
		// makes FailureOf report it as Server.
		try
		{
			root = JsonNode.Parse(text) as JsonObject;
		}
		catch (JsonException)
		{
			root = null;
		}

		if (root is null)
		{
			throw new HistoryException(200, "bad_response", "history: ответ не JSON");
		}

		var rows = root["rows"] as JsonArray;
		var degraded = Bool(root, "indexMissing");

		if (rows is null && !degraded)
		{
			throw new HistoryException(200, "bad_response", "history: в ответе нет rows");
		}

		var list = new List<HistoryRow>();
		// Rows can be null here only in degraded mode, and then the page is empty.
		foreach (var node in rows ?? new JsonArray())
		{
			if (node is not JsonObject r || Str(r, "orderId") is not { } id)
			{
				continue;
			}

			list.Add(new HistoryRow(
				OrderId: id,
				LocationId: Str(r, "locationId") ?? "",
				Domain: Str(r, "domain") ?? "",
				OrderNumber: r["orderNumber"] is JsonValue n ? Text(n) ?? "" : "",
				Status: Str(r, "status") ?? "",
				OrderType: Str(r, "orderType"),
				Source: Str(r, "source"),
				Channel: Str(r, "channel"),
				Total: Num(r["total"]),
				ItemsCount: Int(r["itemsCount"]),
				PaymentStatus: Str(r, "paymentStatus"),
				PaymentMethod: Str(r, "paymentMethod"),
				CreatedAt: Str(r, "createdAt"),
				UpdatedAt: Str(r, "updatedAt")));
		}

		// If scope or denied is missing, Denied is empty. Entries that are objects or null are
		// dropped.
		var denied = (root["scope"] as JsonObject)?["denied"] as JsonArray;

		var partial = Bool(root, "partial");

		var phone = root["phoneSearch"] as JsonObject;

		return new HistoryPage(
			Rows: list,
			NextCursor: Str(root, "nextCursor"),
			Partial: partial,
			IndexMissing: degraded,
			Denied: denied?.OfType<JsonValue>().Select(Text).OfType<string>().ToList() ?? [],
			PhoneSearch: phone is null ? null : new PhoneSearchState(Bool(phone, "applied"), Str(phone, "reason")));
	}

	/// <summary>Склейка страниц. Строки новой страницы, чей id уже встречался, отбрасываются (без учёта регистра).</summary>
	public static IReadOnlyList<HistoryRow> Merge(IReadOnlyList<HistoryRow> prev, IReadOnlyList<HistoryRow> next)
	{
		// Ids from the new page also go into seen, so a repeat inside the new page is dropped too.
		// The first occurrence wins and order is kept.
		var seen = new HashSet<string>(prev.Select(r => r.OrderId.ToLowerInvariant()));
		var merged = new List<HistoryRow>(prev);
		merged.AddRange(next.Where(r => seen.Add(r.OrderId.ToLowerInvariant())));
		return merged;
	}

	#region Поиск по номеру

	/// <summary>Запрос в том виде, в каком его печатают. В начале срезаются «#», «№» и пробелы, а все пробелы внутри убираются. Поэтому «#  1 204» и «1204» совпадают.</summary>
	public static string NormalizeNumberQuery(string raw)
	{
		// Only leading marks are cut. "  # 1 204 " becomes "1204", but "12#4" keeps its "#".
		var cut = raw.Trim().TrimStart('#', '№', ' ');
		return new string([.. cut.Where(c => !char.IsWhiteSpace(c))]).ToLowerInvariant();
	}

	/// <summary>Строка подходит, если номер заказа содержит запрос или id начинается с него.</summary>
	public static bool MatchesNumber(HistoryRow row, string q)
	{
		// An empty query matches every row.
		if (q.Length == 0)
		{
			return true;
		}

		return row.OrderNumber.Trim().ToLowerInvariant().Contains(q, StringComparison.Ordinal)
			|| row.OrderId.ToLowerInvariant().StartsWith(q, StringComparison.Ordinal);
	}

	/// <summary>Сначала идут строки, чей номер совпал с запросом целиком, за ними остальные подходящие.</summary>
	public static IReadOnlyList<HistoryRow> SearchRows(IReadOnlyList<HistoryRow> rows, string raw)
	{
		var q = NormalizeNumberQuery(raw);
		if (q.Length == 0)
		{
			return rows;
		}

		// Внутри каждой группы сохраняется исходный порядок.
		var hit = rows.Where(r => MatchesNumber(r, q)).ToList();

		// An exact match ranks first, even when it came later in the original list.
		var exact = new List<HistoryRow>();
		exact.AddRange(hit.Where(r => r.OrderNumber.Trim().ToLowerInvariant() == q));
		exact.AddRange(hit.Where(r => r.OrderNumber.Trim().ToLowerInvariant() != q));

		return exact;
	}

	/// <summary>Похож ли ввод на телефон, а не на номер заказа.</summary>
	public static bool LooksLikePhone(string raw)
	{
		var s = raw.Trim();
		if (s.StartsWith('+'))
		{
			// С плюсом хватает пяти цифр.
			return s.Count(char.IsDigit) >= 5;
		}

		// Без плюса нужно не меньше семи цифр и никаких символов, кроме разделителей.
		return s.Count(char.IsDigit) >= 7 && s.All(c => char.IsDigit(c) || " -().".Contains(c));
	}

	#endregion

	/// <summary>Сумма по отобранным строкам, которая считается только при полном отборе. Для неполного отбора возвращается null. Отменённые заказы в сумму не входят. Сумма копится отдельно по каждой валюте заведения, валюты идут в порядке первого появления. Каждая сумма округляется до сотых один раз в конце.</summary>
	public static PeriodTotal? Total(IReadOnlyList<HistoryRow> rows, bool complete, Func<string, string> currencyOf)
	{
		// For an incomplete selection the result is null, so a partial sum is never shown as the
		// period total.
		if (!complete)
		{
			return null;
		}

		// Statuses are trimmed and lowercased, so " Cancelled" is also left out of the sum.
		var kept = rows.Where(r => !ExcludedFromTotal.Contains(r.Status.Trim().ToLowerInvariant())).ToList();

		// Суммы по валюте и порядок их первого появления.
		var cents = new Dictionary<string, double>();
		// This list fixes the output order, so nothing relies on Dictionary enumeration order.
		var order = new List<string>();
		foreach (var o in kept)
		{
			// currencyOf is called once per kept row. Locations with the same code share one sum.
			var code = currencyOf(o.LocationId);
			if (!cents.ContainsKey(code))
			{
				order.Add(code);
			}

			cents[code] = cents.GetValueOrDefault(code) + o.Total;
		}

		var sums = new Dictionary<string, double>();
		// Example: 0.10 and 0.20 add up to 0.30000000000000004. Times 100 that rounds to 30, which
		// gives 0.3.
		foreach (var code in order)
		{
			// Одно округление в конце, а не на каждом заказе.
			sums[code] = Math.Round(cents[code] * 100, MidpointRounding.AwayFromZero) / 100;
		}

		// The count covers only kept rows, so cancelled, rejected and superseded orders are not
		// counted.
		return new PeriodTotal(kept.Count, sums);
	}

	/// <summary>Вид сбоя по статусу ошибки. 0 означает отсутствие сети. -1 и 401 означают, что нет сессии. 403 значит, что доступ запрещён. 404, 405, 501 и 503 значат, что сервис недоступен. Прочие 5xx и 200 с плохим телом считаются ошибкой сервера. Всё остальное значит отказ.</summary>
	public static HistoryFailure FailureOf(Exception e)
	{
		// Any other exception counts as a server failure, including the missing-transport error
		// from the repository.
		if (e is not HistoryException error)
		{
			return HistoryFailure.Server;
		}

		// Status 200 reaches here only from the bad_response errors thrown by Parse.
		return error.Status switch
		{
			0 => HistoryFailure.Offline,
			-1 => HistoryFailure.Session,
			401 => HistoryFailure.Session,
			403 => HistoryFailure.Forbidden,
			404 or 405 or 501 or 503 => HistoryFailure.Unavailable,
			200 => HistoryFailure.Server,
			>= 500 => HistoryFailure.Server,
			_ => HistoryFailure.Rejected,
		};
	}

	/// <summary>Код ошибки из тела ответа: поле "error", а если его нет, то "code". Если тело не JSON, возвращается null.</summary>
	public static string? ErrorCodeOf(string text)
	{
		try
		{
			var o = JsonNode.Parse(text) as JsonObject;
			// If "error" holds an object, the result is null and "code" is not tried. If "error"
			// is JSON null, "code" is used.
			return (o?["error"] ?? o?["code"]) is JsonValue v ? Text(v) : null;
		}
		catch (JsonException)
		{
			return null;
		}
	}

	/// <summary>Сводка заказа из строки истории. Состава в строке нет, поэтому список позиций пуст. Номер дня берётся из номера заказа, если тот числовой, иначе ставится 0.</summary>
	public static OrderSummary ToSummary(this HistoryRow r) => new(
		r.OrderId,
		int.TryParse(r.OrderNumber.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0,
		r.LocationId,
		r.Status,
		r.Total,
		0,
		r.CreatedAt,
		r.UpdatedAt,
		null,
		null,
		r.ItemsCount,
		false,
		[],
		null,
		r.OrderType,
		null,
		r.PaymentMethod,
		0,
		null,
		null,
		r.PaymentStatus,
		null,
		r.Source,
		false,
		null, null, null, null, null, null, null,
		null, null, null, null, null, null, null);

	/// <summary>Значок вида заказа по ключу способа подачи. Для неизвестного способа значок пустой.</summary>
	public static string TypeIcon(string? orderType) => orderType?.Trim().ToLowerInvariant() switch
	{
		"delivery" => "🛵",
		"takeaway" or "pickup" or "takeout" => "🥡",
		"dinein" or "dine_in" or "dine-in" or "table" => "🍽",
		_ => "",
	};
}
