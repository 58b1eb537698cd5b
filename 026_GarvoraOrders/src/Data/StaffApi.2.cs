/*
 * Sends authenticated JSON requests to the staff backend and returns the reply as a JSON object.
 * Each call runs the token and base-address delegates, joins the base with the path, and sends
 * through AuthHttp by method; network failures become a StaffApiException with status 0, and
 * non-success replies carry their status and body.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using Garvora.Auth.Net;

namespace Garvora.Orders.Data;

/// <summary>Authenticated JSON calls to the staff backend. Failures surface as <see cref="StaffApiException"/>.</summary>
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

    public Task<JsonObject> PostAsync(string path, JsonObject? body, CancellationToken ct = default)
        => CallAsync(HttpMethod.Post, path, body, ct);

    public Task<JsonObject> GetAsync(string path, CancellationToken ct = default)
        => CallAsync(HttpMethod.Get, path, null, ct);

    public Task<JsonObject> PutAsync(string path, JsonObject? body, CancellationToken ct = default)
        => CallAsync(HttpMethod.Put, path, body, ct);

    private async Task<JsonObject> CallAsync(HttpMethod method, string path, JsonObject? body, CancellationToken ct)
    {
        var token = await _idToken(ct).ConfigureAwait(false);
        // A blank token fails before any request is sent, as status 401 with no body.
        if (string.IsNullOrWhiteSpace(token))
            throw new StaffApiException(401, null, "not_signed_in");

        // Trimming avoids a double slash: a base ending in '/' plus path "/orders" yields one
        // slash, so paths must start with '/'.
        var url = (await _apiBase(ct).ConfigureAwait(false)).TrimEnd('/') + path;
        AuthReply reply;
        try
        {
            // POST and PUT send an empty object for a null body; any other method is sent as a
            // GET.
            if (method == HttpMethod.Post)
                reply = await _http.PostJsonAsync(url, body ?? new JsonObject(), token, ct).ConfigureAwait(false);
            else if (method == HttpMethod.Put)
                reply = await _http.SendAsync(HttpMethod.Put, url,
                        Encoding.UTF8.GetBytes((body ?? new JsonObject()).ToJsonString()),
                        "application/json", token, null, ct)
                    .ConfigureAwait(false);
            else
                reply = await _http.GetAsync(url, token, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (AuthHttp.IsNetwork(ex))
        {
            throw new StaffApiException(0, null, "network: " + ex.Message);
        }

        var json = reply.Json;
        if (!reply.IsSuccess)
            throw new StaffApiException(reply.Status, json, $"HTTP {reply.Status}");
        // A successful reply with no JSON body yields an empty object, never null.
        return json ?? new JsonObject();
    }
}
