using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using Garvora.Auth.Net;

namespace Garvora.Orders.Data;

/// <summary>A non-success answer from the API, carrying its <c>{"error":"code"}</c> body.</summary>
public sealed class StaffApiException : Exception
{
    public StaffApiException(int status, JsonObject? body, string message) : base(message) { Status = status; Body = body; }
    public int Status { get; }
    public JsonObject? Body { get; }

    /// <summary>The machine error code; null when the body was not a JSON object.</summary>
    public string? ErrorCode => Body?["error"] is JsonValue v && v.TryGetValue<string>(out var e) ? e : null;
}

/// <summary>
/// A small JSON client for the staff API, authorized with the signed-in session's ID token.
/// </summary>
public sealed class StaffApi
{
    private readonly AuthHttp _http;
    private readonly Func<CancellationToken, Task<string>> _apiBase;
    private readonly Func<CancellationToken, Task<string>> _idToken;

    public StaffApi(AuthHttp http, Func<CancellationToken, Task<string>> apiBase, Func<CancellationToken, Task<string>> idToken)
    {
        _http = http;
        _apiBase = apiBase;
        _idToken = idToken;
    }

    public Task<JsonObject> PostAsync(string path, JsonObject body, CancellationToken ct = default)
        => CallAsync(HttpMethod.Post, path, body, ct);

    /// <summary>GET with no body. Same auth and error mapping as POST.</summary>
    public Task<JsonObject> GetAsync(string path, CancellationToken ct = default) => CallAsync(HttpMethod.Get, path, null, ct);

    /// <summary>PUT with a JSON body.</summary>
    public Task<JsonObject> PutAsync(string path, JsonObject body, CancellationToken ct = default)
        => CallAsync(HttpMethod.Put, path, body, ct);

    /// <summary><paramref name="body"/> is null for the body-less GET — a POST or PUT sends an empty
    /// <c>{}</c> in place of a null body.</summary>
    private async Task<JsonObject> CallAsync(HttpMethod method, string path, JsonObject? body, CancellationToken ct)
    {
        var token = await _idToken(ct).ConfigureAwait(false);
        // A blank token fails locally as 401 before any request is sent.
        if (string.IsNullOrWhiteSpace(token)) throw new StaffApiException(401, null, "not_signed_in");
        // Trailing slashes are trimmed from the base, so path should start with '/': a base
        // ".../v1/" and the path "/staff" join as ".../v1/staff".
        var url = (await _apiBase(ct).ConfigureAwait(false)).TrimEnd('/') + path;

        AuthReply reply;
        try
        {
            // Any method other than POST or PUT is sent as a GET.
            reply = method == HttpMethod.Post
                ? await _http.PostJsonAsync(url, body ?? new JsonObject(), token, ct).ConfigureAwait(false)
                : method == HttpMethod.Put
                ? await _http.SendAsync(HttpMethod.Put, url, Encoding.UTF8.GetBytes((body ?? new JsonObject()).ToJsonString()), "application/json", token, null, ct).ConfigureAwait(false)
                : await _http.GetAsync(url, token, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (AuthHttp.IsNetwork(ex)) { throw new StaffApiException(0, null, "network: " + ex.Message); }

        var json = reply.Json;
        if (!reply.IsSuccess)
            throw new StaffApiException(reply.Status, json, $"HTTP {reply.Status}");
        // A success with no JSON body returns an empty object, never null.
        return json ?? new JsonObject();
    }
}
