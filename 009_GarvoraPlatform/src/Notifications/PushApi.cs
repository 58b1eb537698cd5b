/*
 * Wraps the push installation, inbox and cursor HTTP endpoints so that sign-in, configuration,
 * transport and bad-JSON failures come back as a PushCall instead of an exception. Each public
 * method builds a URL from the resolved root and, where needed, a JSON body. CallAsync then gets
 * the token and base, sends the request with bearer auth and returns the raw text or a failure
 * code. Map turns that text into the typed result. Cancellation requested through the caller's
 * token still throws.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Garvora.Platform.Notifications;

/// <summary>
/// Code is the HTTP status, or 0 when no response was received, or -1 when a successful body could
/// not be parsed. Error holds a short reason or the server's error field.
/// </summary>
public sealed record PushCall<T>(T? Value, int Code, string Error)
{
    public bool Ok => Code is >= 200 and < 300;

    public static PushCall<T> Success(T value) => new(value, 200, "");

    public static PushCall<T> Failed(int code, string error = "") => new(default, code, error);
}

/// Client for the push installation and inbox endpoints. The API base and the
/// bearer token are resolved on every call.
public sealed class PushApi
{
    public PushApi(
        Func<CancellationToken, Task<string?>> apiBase,
        Func<CancellationToken, Task<string?>> idToken,
        HttpClient? http = null)
    {
        _apiBase = apiBase;
        _idToken = idToken;
        // An injected client is used as given. Otherwise a private client with a 15-second timeout
        // is created, and its timeouts reach CallAsync as TaskCanceledException, which is reported
        // as offline.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
    }

    public async Task<PushCall<bool>> PutInstallationAsync(
        string installationId, InstallationBody body, CancellationToken ct = default)
    {
        var r = await CallAsync(HttpMethod.Put, root => $"{root}/push/installations/{Uri.EscapeDataString(installationId)}", body.ToJson(), ct);
        return Map(r, _ => true);
    }

    /// Removes this device's installation for the given surface and, when
    /// supplied, owner.
    public async Task<PushCall<bool>> DeleteInstallationAsync(
        string installationId, string surface, string? ownerId, CancellationToken ct = default)
    {
        var r = await CallAsync(HttpMethod.Delete,
            root => $"{root}/push/installations/{Uri.EscapeDataString(installationId)}?surface={Uri.EscapeDataString(surface)}" +
                    (string.IsNullOrWhiteSpace(ownerId) ? "" : "&ownerId=" + Uri.EscapeDataString(ownerId)),
            null, ct);
        return Map(r, _ => true);
    }

    public async Task<PushCall<InboxPage>> InboxAsync(
        string? after, int limit = 100, string? ownerId = null, CancellationToken ct = default)
    {
        // A blank after is left out and limit is always sent. For example, after "a b" with limit
        // 50 gives ?after=a%20b&limit=50.
        var r = await CallAsync(HttpMethod.Get, root =>
        {
            var qs = new List<string>();
            if (!string.IsNullOrWhiteSpace(after)) qs.Add("after=" + Uri.EscapeDataString(after!));
            qs.Add("limit=" + limit);
            if (!string.IsNullOrWhiteSpace(ownerId)) qs.Add("ownerId=" + Uri.EscapeDataString(ownerId!));
            return $"{root}/push/inbox?{string.Join('&', qs)}";
        }, null, ct);
        // A literal JSON null body throws here, so Map reports bad_response instead of a success
        // with a null page.
        return Map(r, text => JsonSerializer.Deserialize<InboxPage>(text, Json) ?? throw new JsonException("null"));
    }

    public async Task<PushCall<bool>> PutCursorAsync(
        string readUpTo, string? ownerId = null, CancellationToken ct = default)
    {
        var body = new JsonObject { ["readUpTo"] = readUpTo };
        if (!string.IsNullOrWhiteSpace(ownerId)) body["ownerId"] = ownerId;
        var r = await CallAsync(HttpMethod.Put, root => root + "/push/inbox/cursor", body.ToJsonString(), ct);
        return Map(r, _ => true);
    }

    readonly Func<CancellationToken, Task<string?>> _apiBase;
    readonly Func<CancellationToken, Task<string?>> _idToken;
    readonly HttpClient _http;

    /// A missing token yields 401 "not_signed_in", an unresolvable base
    /// "no_api_base", transport failures "offline".
    async Task<PushCall<string>> CallAsync(
        HttpMethod method, Func<string, string> url, string? json, CancellationToken ct)
    {
        string? token;
        // A failed token lookup, other than cancellation, counts as signed out, so the call
        // returns 401 without any network traffic.
        try { token = await _idToken(ct).ConfigureAwait(false); }
        catch (Exception e) when (e is not OperationCanceledException) { token = null; }
        if (string.IsNullOrEmpty(token))
            return PushCall<string>.Failed(401, "not_signed_in");

        string root;
        try { root = (await _apiBase(ct).ConfigureAwait(false))!.Trim().TrimEnd('/'); }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return PushCall<string>.Failed(0, "no_api_base");
        }

        try
        {
            using var req = new HttpRequestMessage(method, url(root));
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            if (json != null) req.Content = new StringContent(json, Encoding.UTF8, "application/json");
            using var res = await _http.SendAsync(req, ct).ConfigureAwait(false);
            // The body is read on failure too, so ErrorOf can pull the server's error out of it.
            var text = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return res.IsSuccessStatusCode
                ? PushCall<string>.Success(text)
                : PushCall<string>.Failed((int)res.StatusCode, ErrorOf(text));
        }
        catch (HttpRequestException) { return PushCall<string>.Failed(0, "offline"); }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return PushCall<string>.Failed(0, "offline");
        }
        catch (UriFormatException) { return PushCall<string>.Failed(0, "bad_url"); }
        catch (InvalidOperationException e) when (e is not ObjectDisposedException)
        {
            // A relative URL, for example one built from an empty root, fails in SendAsync when
            // the client has no base address.
            return PushCall<string>.Failed(0, root.Length == 0 ? "no_api_base" : "bad_url");
        }
    }

    /// <summary>
    /// Failures pass through unchanged. Only a JsonException thrown by f becomes -1 bad_response,
    /// and any other exception propagates.
    /// </summary>
    static PushCall<TOut> Map<TOut>(PushCall<string> r, Func<string, TOut> f)
    {
        if (!r.Ok) return PushCall<TOut>.Failed(r.Code, r.Error);
        try { return PushCall<TOut>.Success(f(r.Value ?? "")); }
        catch (JsonException) { return PushCall<TOut>.Failed(-1, "bad_response"); }
    }

    static string ErrorOf(string text)
    {
        // Returns the string error property, for example {"error":"gone"} gives "gone". Non-JSON
        // text, a non-object body or a non-string error gives "".
        try { return JsonNode.Parse(text)?["error"]?.GetValue<string>() ?? ""; }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException) { return ""; }
    }

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads, and null properties are left
    /// out when writing.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}
