/*
 * Wraps an IGuestChatTransport in typed calls for the guest chat endpoints. Each public method
 * builds either a path with escaped query values or a JSON body, then sends it through GetAsync or
 * PostAsync into CallAsync. CallAsync turns failed statuses into GuestChatApiException codes
 * before any decoding, so callers get either a decoded record from Decode or an exception. Every
 * call that sends a domain upper-cases it first.
 */
using System;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Core.Json;

namespace Garvora.Chat.Guest;

/// <summary>
/// Typed access to the operator chat surface. Non-2xx responses carry
/// <c>{"error": "&lt;code&gt;"}</c>; an empty 401 means a revoked or missing session.
/// Failures surface as <see cref="GuestChatApiException"/>s.
/// </summary>
public sealed class GuestChatApi
{
    /// <summary>Operator-status provenance written by the native client.</summary>
    public const string OperatorSource = "windows";

    private readonly IGuestChatTransport transport;
    public GuestChatApi(IGuestChatTransport transport) => this.transport = transport;

    /// <summary>
    /// The domain is upper-cased before escaping, so "abc" and "ABC" ask for the same inbox;
    /// escaping keeps characters such as &amp; or = from splitting the query.
    /// </summary>
    public async Task<GuestInboxResponse> InboxAsync(string locationId, string domain, CancellationToken ct = default)
        => Decode<GuestInboxResponse>(await GetAsync(
            "/inbox?locationId=" + Enc(locationId) + "&domain=" + Enc(domain.ToUpperInvariant()), ct).ConfigureAwait(false));

    public async Task<GuestConversation> ConversationAsync(string domain, string conversationId, CancellationToken ct = default)
        => Decode<GuestConversation>(await GetAsync(
            "/conversation?domain=" + Enc(domain.ToUpperInvariant())
            + "&conversationId=" + Enc(conversationId), ct).ConfigureAwait(false));

    /// <summary>
    /// The reply wraps the settings object, and only its Settings member is returned.
    /// </summary>
    public async Task<GuestChatSettingsLite> SettingsAsync(string locationId, CancellationToken ct = default)
        => Decode<GuestChatSettingsResponse>(
            await GetAsync("/settings?locationId=" + Enc(locationId), ct).ConfigureAwait(false)).Settings;

    public Task ReplyAsync(string domain, string locationId, string conversationId, string content,
        GuestAttachment? attachment = null, CancellationToken ct = default)
    {
        var body = Body(domain, locationId, conversationId);
        body["content"] = content;
        // Key and kind are always sent, but each other attachment field is left out when it is
        // empty or not positive, so a width of 0 sends no "w" member at all.
        if (attachment is not null)
        {
            var a = new JsonObject { ["key"] = attachment.Key, ["kind"] = attachment.Kind };
            if (attachment.Name.Length > 0) a["name"] = attachment.Name;
            if (attachment.Mime.Length > 0) a["mime"] = attachment.Mime;
            if (attachment.Size > 0) a["size"] = attachment.Size;
            if (attachment.W > 0) a["w"] = attachment.W;
            if (attachment.H > 0) a["h"] = attachment.H;
            body["attachment"] = a;
        }
        return PostAsync("/reply", body, ct);
    }

    public async Task<string> UploadAsync(string domain, string locationId, string conversationId,
        string name, string mime, string dataBase64, CancellationToken ct = default)
    {
        var body = Body(domain, locationId, conversationId);
        if (name.Length > 0) body["name"] = name;
        body["mime"] = mime;
        body["dataBase64"] = dataBase64;
        var key = Decode<GuestUploadResult>(await PostAsync("/upload", body, ct).ConfigureAwait(false)).Key;
        // A successful reply without a key still counts as a failure, reported with status 200
        // because the HTTP call itself succeeded.
        if (key.Length <= 0) throw new GuestChatApiException("chat_upload_malformed", 200);
        return key;
    }

    public Task NoteAsync(string domain, string locationId, string conversationId, string content,
        string senderName, CancellationToken ct = default)
    {
        var body = Body(domain, locationId, conversationId);
        body["content"] = content;
        // An empty senderName leaves the field out rather than sending ""; AssignAsync and
        // StatusAsync do the same.
        if (senderName.Length > 0) body["senderName"] = senderName;
        return PostAsync("/note", body, ct);
    }

    public Task AssignAsync(string domain, string locationId, string conversationId, string assignee,
        string senderName, CancellationToken ct = default)
    {
        var body = Body(domain, locationId, conversationId);
        body["assignee"] = assignee;
        if (senderName.Length > 0) body["senderName"] = senderName;
        return PostAsync("/assign", body, ct);
    }

    public Task StatusAsync(string domain, string locationId, string conversationId, string status,
        string senderName, CancellationToken ct = default)
    {
        var body = Body(domain, locationId, conversationId);
        body["status"] = status;
        if (senderName.Length > 0) body["senderName"] = senderName;
        return PostAsync("/status", body, ct);
    }

    /// <summary>
    /// Unlike the shared Body helper, this body has no locationId, and untilIso is sent as given
    /// without any format check.
    /// </summary>
    public Task SnoozeAsync(string domain, string conversationId, string untilIso, CancellationToken ct = default)
        => PostAsync("/snooze", new JsonObject
        {
            ["domain"] = domain.ToUpperInvariant(),
            ["conversationId"] = conversationId,
            ["until"] = untilIso,
        }, ct);

    public Task MarkReadAsync(string domain, string locationId, string conversationId, CancellationToken ct = default)
        => PostAsync("/read", Body(domain, locationId, conversationId), ct);

    public async Task<OperatorStatusList> OperatorStatusesAsync(CancellationToken ct = default)
        => Decode<OperatorStatusList>(await GetAsync("/operator-status", ct).ConfigureAwait(false));

    public async Task<OperatorStatusRow> SetOperatorStatusAsync(string email, string? status, CancellationToken ct = default)
    {
        var body = new JsonObject { ["senderName"] = email };
        // A null status leaves the field out, so the post carries only senderName and source; the
        // Me row from the reply is returned.
        if (status is not null) body["status"] = status;
        body["source"] = OperatorSource;
        return Decode<OperatorStatusMe>(await PostAsync("/operator-status", body, ct).ConfigureAwait(false)).Me;
    }

    private static JsonObject Body(string domain, string locationId, string conversationId) => new()
    {
        ["domain"] = domain.ToUpperInvariant(),
        ["locationId"] = locationId,
        ["conversationId"] = conversationId,
    };

    private Task<string> GetAsync(string path, CancellationToken ct) => CallAsync(HttpMethod.Get, path, null, ct);

    private Task<string> PostAsync(string path, JsonObject body, CancellationToken ct)
        => CallAsync(HttpMethod.Post, path, body.ToJsonString(), ct);

    private async Task<string> CallAsync(HttpMethod method, string path, string? json, CancellationToken ct)
    {
        var r = await transport.SendAsync(method, path, json, ct).ConfigureAwait(false);
        // This runs before the generic failure branch, so an empty 401 becomes "unauthorized" and
        // not "http_401"; a 401 with a body goes to ErrorCode like any other failure.
        if (r.Status == 401 && r.Body.Length == 0)
            throw new GuestChatApiException("unauthorized", 401);
        if (!r.Ok)
            throw new GuestChatApiException(ErrorCode(r), r.Status);
        return r.Body;
    }

    /// <summary>Server error body <c>{"error":"&lt;code&gt;"}</c>, else a generic code.</summary>
    internal static string ErrorCode(GuestChatHttpResponse r)
    {
        try
        {
            if (JsonNode.Parse(r.Body) is JsonObject o && o["error"] is { } e)
            {
                // A string value is used as it is, and any other JSON value is used in serialized
                // form, so {"error":42} yields "42".
                var code = e is JsonValue v && v.TryGetValue<string>(out var s) ? s : e.ToJsonString();
                if (!string.IsNullOrEmpty(code)) return code;
            }
        }
        catch (System.Text.Json.JsonException) { }
        // This is reached when the body is empty or not JSON (Parse throws), is not an object, has
        // no error member, or has an empty code; a 503 then gives "http_503".
        return "http_" + r.Status;
    }

    internal static T Decode<T>(string body)
    {
        // A blank body is decoded as an empty object instead of blank text; unparseable JSON
        // becomes "malformed_response" with status 200, since the transport call succeeded.
        try { return GarvoraJson.Deserialize<T>(string.IsNullOrWhiteSpace(body) ? "{}" : body); }
        catch (System.Text.Json.JsonException) { throw new GuestChatApiException("malformed_response", 200); }
    }

    /// <summary>
    /// Percent-encodes a single query value, e.g. "a b&amp;c" becomes "a%20b%26c".
    /// </summary>
    private static string Enc(string v) => Uri.EscapeDataString(v);
}
