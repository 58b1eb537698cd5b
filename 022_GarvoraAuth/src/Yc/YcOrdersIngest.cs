using System.Text.RegularExpressions;
using Garvora.Auth.Net;
using Garvora.Core.Config;
using Garvora.Core.Storage;
using Garvora.Auth.Storage;

namespace Garvora.Auth.Yc;

/// <summary>
/// Ключ объекта ingest-домена (ADR-039): полный ключ <c>{domain}/{object}</c>.
/// <c>domain</c> — лишь первый сегмент ключа (ADR-020 prefix-rule), отдельного metadata-поля нет.
/// </summary>
public static partial class OrdersIngestKeys
{
    /// <summary>
    /// A domain is 1–40 letters, digits or hyphens. Dots and underscores are allowed only in the
    /// object part, which is 1–120 characters.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9-]{1,40}$")] private static partial Regex DomainRe();
    [GeneratedRegex("^[A-Za-z0-9._-]{1,120}$")] private static partial Regex ObjectRe();

    /// <summary>
    /// Разбирает ключ на <c>domain</c> и <c>objectKey</c>; <c>null</c>, если ключ не в формате <c>domain/objectKey</c>.
    /// </summary>
    public static (string Domain, string ObjectKey)? Split(string key)
    {
        var slash = key.IndexOf('/');
        // Exactly one slash, not at the start. "a/b/c" and "/x" give null. In "a/" the object part
        // is empty and fails the regex.
        if (slash <= 0 || key.IndexOf('/', slash + 1) != -1) return null;
        var domain = key[..slash];
        var obj = key[(slash + 1)..];
        return DomainRe().IsMatch(domain) && ObjectRe().IsMatch(obj) ? (domain, obj) : null;
    }

    /// <summary>
    /// true, если ключ корректен и <c>objectKey</c> оканчивается одним из <see cref="PutSuffixes"/>.
    /// </summary>
    /// <summary>true, если ключ в формате <c>domain/objectKey</c>: приёмник читает только такие.</summary>
    public static bool IsReadable(string key) => Split(key) is not null;

    public static bool IsSignal(string key)
    {
        var parts = Split(key);
        // The suffix match is ordinal and case-sensitive, so ".Order.Call" is not a signal.
        return parts is not null && PutSuffixes.Any(s => parts.Value.ObjectKey.EndsWith(s, StringComparison.Ordinal));
    }

    public static readonly IReadOnlyList<string> PutSuffixes =
    [
        ".order.call", ".order.create.json", ".order.update.json",
        ".chat.create.json", ".chat.update.json", ".rsv.create.json", ".rsv.update.json",
    ];
}

/// <summary>
/// Проброс ingest-домена к garvora-backend (ADR-039): PUT/GET-прокси к bucket бренда.
/// Путь бренда — <c>{ApiBase}/orders/{domain}/{objectKey}</c>.
/// </summary>
public sealed class YcOrdersIngest
{
    /// <summary>
    /// 429 and 500/502/503 are retried. Any other status, including 504, fails on the first
    /// attempt.
    /// </summary>
    private static readonly HashSet<int> Retryable = [429, 500, 502, 503];
    private readonly BrandInfo _brand;
    private readonly Func<CancellationToken, Task<string?>> _idToken;
    private readonly AuthHttp _http;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    public YcOrdersIngest(BrandInfo brand, Func<CancellationToken, Task<string?>> idToken, AuthHttp http,
        string? baseUrl = null, Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _brand = brand;
        _idToken = idToken;
        _http = http;
        _delay = delay ?? ((d, ct) => Task.Delay(d, ct));
        Base = (baseUrl ?? brand.ApiBase).TrimEnd('/') + "/orders";
    }

    /// <summary>Базовый URL ingest-домена бренда (<c>{ApiBase}/orders</c>).</summary>
    public string Base { get; }

    /// <summary>
    /// GET объекта ingest-домена; отсутствующий ключ → <see cref="StorageNotFoundException"/>.
    /// </summary>
    public Task<byte[]?> GetAsync(string key, CancellationToken ct = default)
        => ExecuteAsync("GET", key, () => _http.GetAsync($"{Base}/{key}", ct: ct));

    /// <summary>
    /// PUT объекта с ID-токеном сессии.
    /// </summary>
    public async Task PutAsync(string key, byte[] body, CancellationToken ct = default)
    {
        // The ID token is read once before the retry loop. A retry reuses the same token.
        var idToken = await _idToken(ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException("YcOrdersIngest: нет id-токена — сессия не активна (" + key + ")");
        await ExecuteAsync("PUT", key,
            () => _http.SendAsync(HttpMethod.Put, $"{Base}/{key}", body, "application/json", idToken, ct: ct))
            .ConfigureAwait(false);
    }

    private async Task<byte[]?> ExecuteAsync(string method, string key, Func<Task<AuthReply>> send)
    {
        var retried = false;
        AuthReply reply;
        while (true)
        {
            reply = await send().ConfigureAwait(false);
            if (reply.IsSuccess) return reply.Body;
            // A 404 on GET is never retried and becomes StorageNotFoundException. A 404 on PUT
            // falls through to the error path below.
            if (method == "GET" && reply.Status == 404) throw new StorageNotFoundException(_brand.OrdersBucket, key);
            // There are at most two attempts in total.
            if (!Retryable.Contains(reply.Status) || retried) break;
            retried = true;
            // Waits 200–499 ms (Next(300) yields 0..299). The wait uses CancellationToken.None, so
            // the caller's token cannot interrupt it. Only the resend observes ct.
            await _delay(TimeSpan.FromMilliseconds(200 + Random.Shared.Next(300)), CancellationToken.None).ConfigureAwait(false);
        }
        // The code comes from the JSON "error" field. It is null when the body is not JSON or the
        // field is blank.
        var code = JsonRead.NonBlank(reply.Json, "error");
        throw new S3WriteError(reply.Status, code, "order-ingest " + method + " " + key);
    }
}
