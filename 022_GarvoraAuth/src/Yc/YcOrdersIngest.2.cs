/*
 * Validates order-ingest keys of the form domain/object and moves raw order objects to and from
 * the gateway's orders endpoint. OrdersIngestKeys splits a key at its single slash and checks each
 * half against a character pattern. IsSignal also requires the object name to end in one of the
 * PUT suffixes. YcOrdersIngest builds each URL as Base/key and attaches an id token only to PUT.
 * Both verbs run through one retry loop that maps a GET 404 to StorageNotFoundException and other
 * failures to S3WriteError.
 */
using System.Net.Http;
using System.Text.RegularExpressions;
using Garvora.Auth.Aws;
using Garvora.Auth.Storage;
using Garvora.Core.Config;
using Garvora.Core.Storage;


namespace Garvora.Auth.Yc;

/// <summary>Разбор и проверка ключей приёма заказов (<c>{domain}/{object}</c>).</summary>
public static partial class OrdersIngestKeys
{
    [GeneratedRegex("^[A-Za-z0-9-]{1,40}$")]
    private static partial Regex DomainRe();

    [GeneratedRegex("^[A-Za-z0-9._-]{1,120}$")]
    private static partial Regex ObjectRe();

    /// <summary>
    /// Returns null when the slash is missing, comes first (empty domain) or is repeated. For
    /// example, "acme/42.order.call" gives ("acme", "42.order.call"), while "acme/a/b", "/x" and
    /// "acme/" give null. Length limits come from the patterns: the domain is 1–40 characters and
    /// the object is 1–120.
    /// </summary>
    public static (string Domain, string Object)? Split(string key)
    {
        var slash = key.IndexOf('/');
        if (slash <= 0 || key.IndexOf('/', slash + 1) != -1) return null;
        var domain = key[..slash];
        var obj = key[(slash + 1)..];
        return DomainRe().IsMatch(domain) && ObjectRe().IsMatch(obj) ? (domain, obj) : null;
    }

    public static readonly IReadOnlyList<string> PutSuffixes =
    [
        ".order.call", ".order.create.json", ".order.update.json",
        ".chat.create.json", ".chat.update.json", ".rsv.create.json", ".rsv.update.json",
    ];

    /// <summary>
    /// A key is a signal only if it is valid and its object ends, case-sensitively, with a listed
    /// suffix, so "acme/7.order.call" qualifies but "acme/7.ORDER.CALL" does not.
    /// </summary>
    public static bool IsSignal(string key)
    {
        var parts = Split(key);
        return parts is { } p && PutSuffixes.Any(s => p.Object.EndsWith(s, StringComparison.Ordinal));
    }
}

/// <summary>
/// Шлюзовый storage-КЛИЕНТ для заказов: GET/PUT по ключу под <c>{Base}/{key}</c>;
/// PUT аутентифицируется id-токеном.
/// GET: 404 → <see cref="StorageNotFoundException"/>;
/// ретрай × 1 на 429/500/502/503.
/// </summary>
public sealed class YcOrdersIngest
{
    private readonly BrandInfo _brand;
    private readonly Func<CancellationToken, Task<string?>> _idToken;
    private readonly Net.AuthHttp _http;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private static readonly HashSet<int> Retryable = [429, 500, 502, 503];

    public YcOrdersIngest(BrandInfo brand, Func<CancellationToken, Task<string?>> idToken,
        Net.AuthHttp http, string? baseUrl = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _brand = brand;
        _idToken = idToken;
        _http = http;
        _delay = delay ?? ((d, ct) => Task.Delay(d, ct));
        Base = (baseUrl ?? brand.ApiBase).TrimEnd('/') + "/orders";
    }

    public string Base { get; }

    /// <summary>Сырое тело объекта.</summary>
    public Task<byte[]> GetAsync(string key, CancellationToken ct = default)
        => ExecuteAsync("GET", key, () => _http.GetAsync($"{Base}/{key}", null, ct));

    public async Task PutAsync(string key, byte[] body, CancellationToken ct = default)
    {
        var idToken = await _idToken(ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"YcOrdersIngest: нет id-токена — сессия не активна ({key})");
        await ExecuteAsync("PUT", key,
            () => _http.SendAsync(HttpMethod.Put, $"{Base}/{key}", body, "application/json", idToken, null, ct))
            .ConfigureAwait(false);
    }

    private async Task<byte[]> ExecuteAsync(string method, string key,
        Func<Task<Net.AuthReply>> send)
    {
        var retried = false;
        Net.AuthReply reply;
        while (true)
        {
            reply = await send().ConfigureAwait(false);
            if (reply.IsSuccess) return reply.Body;
            if (method == "GET" && reply.Status == 404)
                throw new StorageNotFoundException(_brand.OrdersBucket, key);
            // At most one retry happens, and only for 429/500/502/503. The pause is 200–499 ms and
            // ignores the caller's token, so cancellation does not cut the wait short.
            if (!Retryable.Contains(reply.Status) || retried) break;
            retried = true; // ровно 1 ретрай
            await _delay(TimeSpan.FromMilliseconds(200 + Random.Shared.Next(300)), CancellationToken.None)
                .ConfigureAwait(false);
        }
        throw new S3WriteError(reply.Status, Net.JsonRead.NonBlank(reply.Json, "error"),
            $"order-ingest {method} {key}");
    }
}
