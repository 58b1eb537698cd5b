using System.Net.Http.Headers;
using System.Text;
using Garvora.Core.Session;

namespace Garvora.Chat.Guest;

/// <summary>
/// The raw result of a chat-surface request: the HTTP status and the body text.
/// </summary>
public sealed record GuestChatHttpResponse(int Status, string Body)
{
    /// <summary>
    /// Only 2xx counts as success; 3xx that HttpClient did not follow reports not-ok.
    /// </summary>
    public bool Ok => Status is >= 200 and < 300;
}

/// <summary>
/// The prod <see cref="IGuestChatTransport"/>: the admin chat surface under
/// /admin/chat, authenticated with EXACTLY <c>Authorization: Bearer &lt;ID token&gt;</c>
/// (the session's CURRENT token), nothing else. A body, when present, is JSON.
/// </summary>
public sealed class HttpGuestChatTransport : IGuestChatTransport
{
    private readonly ISessionProviding _sessions;
    private readonly HttpClient _http;
    private readonly Func<string?>? _baseUrl;

    /// <summary>The chat surface's production route: brand API base + /admin/chat.</summary>
    public const string PathPrefix = "/admin/chat";

    public HttpGuestChatTransport(
        ISessionProviding sessions,
        HttpClient http,
        Func<string?>? baseUrl = null)
    {
        _sessions = sessions;
        _http = http;
        _baseUrl = baseUrl;
    }

    public async Task<GuestChatHttpResponse> SendAsync(
        HttpMethod method,
        string path,
        string? json,
        CancellationToken ct = default)
    {
        // the session's OWN token supply — never a second "am I logged in"
        var token = await _sessions.CurrentIdTokenAsync(ct).ConfigureAwait(false);
        // No token short-circuits with a synthetic 401 and an empty body, without any network
        // call, so callers handle it like a server-side rejection.
        if (string.IsNullOrEmpty(token))
            return new GuestChatHttpResponse(401, "");
        // no configured base: fall back to the brand API base + the chat prefix
        var baseUrl = _baseUrl?.Invoke() ?? _sessions.Brand.ApiBase.TrimEnd('/') + PathPrefix;
        // Plain string concatenation: path must begin with '/', and a base ending in '/' would
        // produce "//".
        using var req = new HttpRequestMessage(method, baseUrl + path);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (json is not null)
            req.Content = new StringContent(json, Encoding.UTF8, "application/json");
        using var r = await _http.SendAsync(req, ct).ConfigureAwait(false);
        // The body is read for every status, including errors, so callers can inspect error
        // payloads.
        var status = (int)r.StatusCode;
        var body = await r.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        return new GuestChatHttpResponse(status, body);
    }
}
