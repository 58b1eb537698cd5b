namespace Garvora.Pos.Service.WebLinks;

using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

using Garvora.Core.Storage;
using Garvora.Core.Support;

/// <summary>Ссылка точки: ключ, подпись и адрес.</summary>
public sealed record PosWebLink(string Id, string Label, string Url);

/// <summary>Разрешённые домены и ссылки точки.</summary>
public sealed record PosWebLinkSet(
	IReadOnlyList<string> Domains,
	IReadOnlyList<PosWebLink> Links)
{
	/// <summary>Пустой набор — без доменов и ссылок.</summary>
	public static PosWebLinkSet Empty { get; } =
		new PosWebLinkSet(Array.Empty<string>(), Array.Empty<PosWebLink>());
}

/// <summary>
/// Ключ файла и проверка записей: домен, форма ссылки, лимиты списков.
/// Чистые функции.
/// </summary>
public static class PosWebLinks
{
	/// <summary>Ключ файла ссылок точки в бакете данных владельца.</summary>
	public static string Path(string ownerId, string locationId) =>
		$"users/{ownerId}/locations/{locationId}/pos-links.json";

	/// <summary>Лимиты списков и строк.</summary>
	public const int MaxLinks = 20;
	public const int MaxDomains = 20;
	public const int MaxLabel = 40;
	public const int MaxUrl = 2000;

	/// <summary>
	/// Applied after punycode conversion, so every label is ASCII: 1 to 63 lowercase letters,
	/// digits or hyphens. A hyphen at either end is checked separately.
	/// </summary>
	private static readonly Regex Label = new(@"^[a-z0-9-]{1,63}$",
		RegexOptions.CultureInvariant);
	private static readonly Regex Scheme = new(@"^[a-z][a-z0-9+.-]*://",
		RegexOptions.CultureInvariant);
	private static readonly Regex Digits = new(@"^\d+$",
		RegexOptions.CultureInvariant);
	private static readonly Regex IdRe = new(@"^[0-9A-Za-z][0-9A-Za-z_-]{0,39}$",
		RegexOptions.CultureInvariant);
	private static readonly Regex Control = new(@"[\x00-\x1f\x7f]",
		RegexOptions.CultureInvariant);
	private static readonly Regex Spaces = new(@"\s+",
		RegexOptions.CultureInvariant);

	/// <summary>
	/// Домен из любой формы ввода; {@code null} — не разобран.
	/// Принимает {@code example.com}, {@code https://www.example.com/x},
	/// {@code *.example.com} и кириллицу: схема и порт срезаются, кириллица —
	/// punycode, заглавные — в нижний. Голый IP и имя без точки — отказ.
	/// </summary>
	public static string? NormalizeDomain(string? raw)
	{
		if (raw is null)
		{
			return null;
		}
		var host = raw.Trim().ToLowerInvariant();
		if (host.Length == 0)
		{
			return null;
		}
		host = Scheme.Replace(host, "", 1);
		if (host.StartsWith("*.", StringComparison.Ordinal))
		{
			host = host[2..];
		}
		if (!Uri.TryCreate("https://" + host, UriKind.Absolute, out var uri))
		{
			return null;
		}
		string idn;
		try
		{
			// Reading IdnHost can throw UriFormatException for a name that cannot be converted to
			// punycode.
			idn = uri.IdnHost.ToLowerInvariant();
		}
		catch (UriFormatException)
		{
			return null;
		}
		// IPv6 — голый IP, не домен.
		if (uri.HostNameType == UriHostNameType.IPv6)
		{
			return null;
		}
		idn = idn.TrimEnd('.'); // абсолютная запись FQDN
		// 253 is the DNS limit for a full name. A single label such as localhost has no dot and is
		// refused.
		if (!idn.Contains('.') || idn.Length > 253)
		{
			return null;
		}
		var labels = idn.Split('.');
		if (!labels.All(p => Label.IsMatch(p) && !p.StartsWith('-') && !p.EndsWith('-')))
		{
			return null;
		}
		if (labels.All(p => Digits.IsMatch(p)))
		{
			return null; // голый IP
		}
		// Верхний ярлык — TLD: из одних цифр не бывает; punycode вида
		// {@code xn--p1ai} проходит.
		return Digits.IsMatch(labels[^1]) ? null : idn;
	}

	/// <summary>
	/// Проверка ссылки: {@code null} — ок, иначе причина отказа. Требуются
	/// абсолютный {@code https://} адрес без логина в адресе и хост из списка
	/// доменов или их поддоменов. Относительные начала (<c>/x</c>, <c>//x/y</c>,
	/// <c>\\x\y</c>) отвергаются.
	/// </summary>
	public static PosLinkReject? Reject(string? url, IReadOnlyList<string> domains)
	{
		// Length is checked before trimming, so surrounding padding counts toward MaxUrl.
		if (string.IsNullOrWhiteSpace(url) || url.Length > MaxUrl)
		{
			return PosLinkReject.Invalid;
		}
		var trimmed = url.Trim();
		// These forms are refused up front, so they always report Invalid whatever Uri.TryCreate
		// would make of them.
		if (trimmed.StartsWith('/') || trimmed.StartsWith('\\')
			|| !Uri.TryCreate(trimmed, UriKind.Absolute, out var uri))
		{
			return PosLinkReject.Invalid;
		}
		if (uri.Scheme != Uri.UriSchemeHttps)
		{
			return PosLinkReject.NotHttps;
		}
		if (uri.Host.Length == 0)
		{
			return PosLinkReject.Invalid;
		}
		if (uri.UserInfo.Length > 0)
		{
			return PosLinkReject.Credentials;
		}
		string host;
		try
		{
			// Normalized like NormalizeDomain output (punycode, lowercase, no trailing dot), so
			// the ordinal comparison below holds.
			host = uri.IdnHost.ToLowerInvariant().TrimEnd('.');
		}
		catch (UriFormatException)
		{
			return PosLinkReject.Invalid;
		}
		// Subdomains match only at a dot boundary: with example.com listed, shop.example.com
		// passes and badexample.com does not.
		return domains.Any(d => host == d || host.EndsWith("." + d, StringComparison.Ordinal))
			? null
			: PosLinkReject.Domain;
	}

	/// <summary>Та же проверка без причины.</summary>
	public static bool IsAllowed(string? url, IReadOnlyList<string> domains) =>
		Reject(url, domains) is null;

	/// <summary>
	/// Подпись: управляющие символы и пробельные серии — в один пробел,
	/// обрезка до <see cref="MaxLabel"/>.
	/// </summary>
	private static string CleanLabel(string? v)
	{
		if (v is null)
		{
			return "";
		}
		// Control characters become spaces first so the whitespace pass merges them too. The
		// second Trim drops a space left at the cut, so the result may be shorter than MaxLabel.
		var t = Spaces.Replace(Control.Replace(v, " "), " ").Trim();
		return t.Length <= MaxLabel ? t : t[..MaxLabel].Trim();
	}

	/// <summary>
	/// Новый ключ ссылки {@code l&lt;base36 ms&gt;&lt;4&gt;}.
	/// </summary>
	public static string NewId(TimeProvider? time = null)
	{
		// Around 1.7e12 ms the time part is 8 base-36 digits, giving a 13-character key that IdRe
		// accepts. A time of zero or earlier leaves only the four random characters.
		var ms = (time ?? TimeProvider.System).GetUtcNow().ToUnixTimeMilliseconds();
		var sb = new StringBuilder();
		for (; ms > 0; ms /= 36)
		{
			sb.Insert(0, "0123456789abcdefghijklmnopqrstuvwxyz"[(int)(ms % 36)]);
		}
		for (var i = 0; i < 4; i++)
		{
			sb.Append("0123456789abcdefghijklmnopqrstuvwxyz"[Random.Shared.Next(36)]);
		}
		return "l" + sb;
	}

	/// <summary>
	/// Очистка документа. Принимаем всё, что разборчиво; домены нормализуются,
	/// ссылки вне доменов и без подписи отбрасываются, ключи — уникальные.
	/// Записываемый документ собирает <see cref="Encode"/> через эту же очистку.
	/// </summary>
	public static PosWebLinkSet Sanitize(JsonNode? raw)
	{
		var o = raw as JsonObject;
		var domains = new List<string>();
		// Domains are read first because each link below is checked against the list built here.
		// Non-string entries and duplicates after normalization are skipped, and reading stops at
		// MaxDomains.
		if (o?["domains"] is JsonArray da)
		{
			foreach (var n in da)
			{
				var s = (n as JsonValue)?.TryGetValue<string>(out var z) == true
					? z
					: null;
				var d = NormalizeDomain(s);
				if (d is not null && !domains.Contains(d))
				{
					domains.Add(d);
				}
				if (domains.Count >= MaxDomains)
				{
					break;
				}
			}
		}
		var links = new List<PosWebLink>();
		var ids = new HashSet<string>(StringComparer.Ordinal);
		if (o?["links"] is JsonArray la)
		{
			foreach (var n in la)
			{
				if (n is not JsonObject l)
				{
					continue;
				}
				var label = CleanLabel(Str(l, "label"));
				// The stored URL is the trimmed input, not a rewritten form.
				var url = (Str(l, "url") ?? "").Trim();
				if (label.Length == 0 || !IsAllowed(url, domains))
				{
					continue; // ссылка вне доменов не показывается
				}
				var id = Str(l, "id");
				// A valid stored key is kept as is. A missing or malformed key gets a new one.
				id = id is not null && IdRe.IsMatch(id) ? id : NewId();
				while (ids.Contains(id)) // дубликат ключа — кнопки указали бы одну строку
				{
					id = NewId();
				}
				ids.Add(id);
				links.Add(new PosWebLink(id, label, url));
				// The cap counts only kept links, so skipped entries do not use up a slot.
				if (links.Count >= MaxLinks)
				{
					break;
				}
			}
		}
		return new PosWebLinkSet(domains, links);
	}

	/// <summary>То же — для набора, собранного в памяти.</summary>
	public static PosWebLinkSet Sanitize(PosWebLinkSet set) => Sanitize(ToJson(set));

	/// <summary>Разбор текста файла; не разобран — пустой набор.</summary>
	public static PosWebLinkSet Parse(string text)
	{
		if (string.IsNullOrWhiteSpace(text))
		{
			return PosWebLinkSet.Empty;
		}
		try
		{
			return Sanitize(JsonNode.Parse(text));
		}
		catch (JsonException)
		{
			return PosWebLinkSet.Empty;
		}
	}

	/// <summary>
	/// Numbers, objects and arrays read as null, so a link with a numeric url is dropped and a
	/// numeric id is replaced.
	/// </summary>
	private static string? Str(JsonObject o, string k) =>
		(o[k] as JsonValue)?.TryGetValue<string>(out var v) == true ? v : null;

	public static JsonObject ToJson(PosWebLinkSet set) => new()
	{
		["domains"] = new JsonArray([.. set.Domains.Select(d => (JsonNode)JsonValue.Create(d)!)]),
		["links"] = new JsonArray([.. set.Links.Select(l => (JsonNode)new JsonObject
		{
			["id"] = l.Id,
			["label"] = l.Label,
			["url"] = l.Url,
		})]),
	};

	/// <summary>
	/// Документ для записи: прочие поля <paramref name="previous"/> сохраняются,
	/// {@code version}, {@code locationId}, {@code updatedAt}, {@code domains}
	/// и {@code links} переписываются очищенным набором.
	/// </summary>
	public static string Encode(JsonObject? previous, string locationId,
		PosWebLinkSet set, DateTimeOffset now)
	{
		// Cloned so the caller's node is left untouched. Unknown keys from the previous file carry
		// over.
		var o = previous?.DeepClone() as JsonObject ?? [];
		// Sanitized again so an unchecked set is never written, whatever the caller passed.
		var clean = Sanitize(set);
		o["version"] = 1;
		o["locationId"] = locationId;
		// Milliseconds in UTC with a literal Z. Invariant culture keeps the digits independent of
		// the device locale.
		o["updatedAt"] = now.UtcDateTime.ToString(
			"yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
		// A node already owned by the object from ToJson cannot be attached to another parent,
		// hence the clone.
		o["domains"] = ToJson(clean)["domains"]!.DeepClone();
		o["links"] = ToJson(clean)["links"]!.DeepClone();
		return o.ToJsonString();
	}

	/// <summary>
	/// Разбор ввода доменов: разделители — перевод строки, запятая, пробел и
	/// точка с запятой. Плохие части не прерывают разбор, а возвращаются
	/// отдельным списком.
	/// </summary>
	public static (IReadOnlyList<string> Domains, IReadOnlyList<string> Rejected)
		ParseDomainsInput(string? text)
	{
		var good = new List<string>();
		var bad = new List<string>();
		// There is no MaxDomains cap here, since the limit is applied when the set is sanitized.
		// Rejected parts are kept as typed and may repeat.
		foreach (var part in (text ?? "")
			.Split(['\n', '\r', ',', ' ', ';'], StringSplitOptions.RemoveEmptyEntries
				| StringSplitOptions.TrimEntries))
		{
			var d = NormalizeDomain(part);
			if (d is not null)
			{
				if (!good.Contains(d))
				{
					good.Add(d);
				}
			}
			else
			{
				bad.Add(part);
			}
		}
		return (good, bad);
	}
}

/// <summary>Why a link is refused.</summary>
public enum PosLinkReject { Invalid, NotHttps, Credentials, Domain }
