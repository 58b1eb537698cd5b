/*
 * Exposes a guest-chat HTTP service as typed async calls. Each request method builds either a
 * query string or a JsonObject body and hands it to GetAsync or PostAsync, both of which funnel
 * into CallAsync. CallAsync sends through the injected transport and turns any non-OK response
 * into a GuestChatApiException carrying a code and field read from the error body. Successful
 * bodies go through Decode, which treats a blank body as an empty object and turns parse failures
 * into "malformed_response". Every request that takes a domain upper-cases it before sending.
 */
using Garvora.Core.Json;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Chat.Guest;

public sealed class GuestChatApi(IGuestChatTransport transport)
{
    /// <summary>
    /// Sent as the "source" property in every SetOperatorStatusAsync body.
    /// </summary>
    public const string OperatorSource = "windows";
    private IGuestChatTransport _transport = transport;

    // --- Requests -------------------------------------------------------------------------------

    public async Task<GuestInboxResponse> InboxAsync(string locationId, string domain, CancellationToken ct = default)
        => Decode<GuestInboxResponse>(await GetAsync(
            "/inbox?locationId=" + Enc(locationId) + "&domain=" + Enc(domain.ToUpperInvariant()), ct).ConfigureAwait(false));

    public async Task<GuestConversation> ConversationAsync(string domain, string conversationId, CancellationToken ct = default)
        => Decode<GuestConversation>(await GetAsync(
            "/conversation?domain=" + Enc(domain.ToUpperInvariant()) + "&conversationId=" + Enc(conversationId), ct).ConfigureAwait(false));

    /// <summary>
    /// The settings response is unwrapped, so callers receive only its Settings object.
    /// </summary>
    public async Task<GuestChatSettingsLite> SettingsAsync(string locationId, CancellationToken ct = default)
        => Decode<GuestChatSettingsResponse>(await GetAsync("/settings?locationId=" + Enc(locationId), ct).ConfigureAwait(false)).Settings;

    public Task ReplyAsync(string domain, string locationId, string conversationId, string content, GuestAttachment? attachment = null, CancellationToken ct = default)
    {
        var body = Body(domain, locationId, conversationId);
        body["content"] = content;
        // Optional attachment properties are added only when non-empty or positive, so a zero size
        // or dimension is left out rather than sent as 0.
        if (attachment is not null)
        {
            var att = new JsonObject { ["key"] = attachment.Key, ["kind"] = attachment.Kind };
            if (attachment.Name.Length > 0) att["name"] = attachment.Name;
            if (attachment.Mime.Length > 0) att["mime"] = attachment.Mime;
            if (attachment.Size > 0) att["size"] = attachment.Size;
            if (attachment.W > 0) att["w"] = attachment.W;
            if (attachment.H > 0) att["h"] = attachment.H;
            body["attachment"] = att;
        }
        return PostAsync("/reply", body, ct);
    }

    /// <summary>
    /// Returns the key the server assigns to the uploaded data, for use as GuestAttachment.Key in
    /// ReplyAsync.
    /// </summary>
    public async Task<string> UploadAsync(string domain, string locationId, string conversationId, string name, string mime,
                                          string dataBase64, CancellationToken ct = default)
    {
        var body = Body(domain, locationId, conversationId);
        if (name.Length > 0) body["name"] = name;
        body["mime"] = mime;
        body["dataBase64"] = dataBase64;
        var key = Decode<GuestUploadResult>(await PostAsync("/upload", body, ct).ConfigureAwait(false)).Key;
        // A success status whose decoded key is empty still counts as a failure and raises
        // "chat_upload_malformed" with status 200.
        return key.Length > 0 ? key : throw new GuestChatApiException("chat_upload_malformed", 200);
    }

    public Task NoteAsync(string domain, string locationId, string conversationId, string content, string senderName, CancellationToken ct = default)
    {
        var body = Body(domain, locationId, conversationId);
        body["content"] = content;
        // An empty senderName is left out of the body; the same rule holds in AssignAsync and
        // StatusAsync.
        if (senderName.Length > 0) body["senderName"] = senderName;
        return PostAsync("/note", body, ct);
    }

    public Task AssignAsync(string domain, string locationId, string conversationId, string assignee, string senderName, CancellationToken ct = default)
    {
        var body = Body(domain, locationId, conversationId);
        body["assignee"] = assignee;
        if (senderName.Length > 0) body["senderName"] = senderName;
        return PostAsync("/assign", body, ct);
    }

    public Task StatusAsync(string domain, string locationId, string conversationId, string status, string senderName, CancellationToken ct = default)
    {
        var body = Body(domain, locationId, conversationId);
        body["status"] = status;
        if (senderName.Length > 0) body["senderName"] = senderName;
        return PostAsync("/status", body, ct);
    }

    public Task SnoozeAsync(string domain, string conversationId, string untilIso, CancellationToken ct = default)
    {
        // Unlike the requests built by Body, snooze and ticket requests carry no locationId.
        var body = new JsonObject { ["domain"] = domain.ToUpperInvariant(), ["conversationId"] = conversationId, ["until"] = untilIso };
        return PostAsync("/snooze", body, ct);
    }

    public async Task<GuestTicketResult> UpdateTicketAsync(string domain, string conversationId, GuestTicketPayload block, CancellationToken ct = default)
    {
        var body = new JsonObject { ["domain"] = domain.ToUpperInvariant(), ["conversationId"] = conversationId };
        if (block.Subject.Length > 0) body["subject"] = block.Subject;
        if (block.Category.Length > 0) body["category"] = block.Category;
        if (block.Ref is { } r)
        {
            var refNode = new JsonObject { ["kind"] = r.Kind, ["id"] = r.Id };
            if (r.Label.Length > 0) refNode["label"] = r.Label;
            body["ref"] = refNode;
        }
        if (block.Fields.Count > 0)
        {
            var fieldsNode = new JsonObject();
            // JsonObject's indexer replaces existing entries, so a repeated key keeps its last
            // value.
            foreach (var (k, v) in block.Fields) fieldsNode[k] = v;
            body["fields"] = fieldsNode;
        }

        var result = Decode<GuestTicketResult>(await PostAsync("/ticket", body, ct).ConfigureAwait(false));
        // If the server returns an empty ConversationId, the id that was sent is copied into the
        // result instead.
        return result.ConversationId.Length > 0 ? result : result with { ConversationId = conversationId };
    }

    public Task MarkReadAsync(string domain, string locationId, string conversationId, CancellationToken ct = default)
        => PostAsync("/read", Body(domain, locationId, conversationId), ct);

    public async Task<OperatorStatusList> OperatorStatusesAsync(CancellationToken ct = default)
        => Decode<OperatorStatusList>(await GetAsync("/operator-status", ct).ConfigureAwait(false));

    public async Task<OperatorStatusRow> SetOperatorStatusAsync(string email, string? status, CancellationToken ct = default)
    {
        var body = new JsonObject { ["senderName"] = email };
        // A null status leaves the property out, so the post carries only senderName and source.
        if (status is not null) body["status"] = status;
        body["source"] = OperatorSource;
        return Decode<OperatorStatusMe>(await PostAsync("/operator-status", body, ct).ConfigureAwait(false)).Me;
    }

    // --- Transport ------------------------------------------------------------------------------

    private static JsonObject Body(string domain, string locationId, string conversationId)
        => new() { ["domain"] = domain.ToUpperInvariant(), ["locationId"] = locationId, ["conversationId"] = conversationId };

    private Task<string> GetAsync(string path, CancellationToken ct) => CallAsync(HttpMethod.Get, path, null, ct);

    private Task<string> PostAsync(string path, JsonObject body, CancellationToken ct)
        => CallAsync(HttpMethod.Post, path, body.ToJsonString(), ct);

    private async Task<string> CallAsync(HttpMethod method, string path, string? json, CancellationToken ct)
    {
        // The transport result supplies Status, Ok and Body; only Body is returned on success.
        var r = await _transport.SendAsync(method, path, json, ct).ConfigureAwait(false);
        // A 401 with an empty body gets the fixed code "unauthorized". A 401 that has a body falls
        // through to the normal error parsing below.
        if (r.Status == 401 && r.Body.Length == 0)
            throw new GuestChatApiException("unauthorized", 401);
        if (!r.Ok)
            throw new GuestChatApiException(ErrorCode(r), r.Status, ErrorField(r));
        return r.Body;
    }

    /// <summary>
    /// Reads the "error" property of a JSON object body. A string value is used as is, and any
    /// other JSON value is used as its serialized text. A missing or empty value, or an unparsable
    /// body, yields "http_" plus the status, e.g. 503 gives "http_503".
    /// </summary>
    internal static string ErrorCode(GuestChatHttpResponse r)
    {
        try
        {
            if (JsonNode.Parse(r.Body) is JsonObject o && o["error"] is { } e)
            {
                var code = e is JsonValue v && v.TryGetValue<string>(out var s) ? s : e.ToJsonString();
                if (!string.IsNullOrEmpty(code)) return code;
            }
        }
        catch (JsonException) { }
        return "http_" + r.Status;
    }

    /// <summary>
    /// Returns the "field" property only when it is a JSON string. An absent property, a non-string
    /// value or an unparsable body all give "".
    /// </summary>
    internal static string ErrorField(GuestChatHttpResponse r)
    {
        try
        {
            if (JsonNode.Parse(r.Body) is JsonObject o && o["field"] is JsonValue v && v.TryGetValue<string>(out var s))
                return s ?? "";
        }
        catch (JsonException) { }
        return "";
    }

    internal static T Decode<T>(string body)
    {
        // A blank success body is parsed as "{}", so it decodes to a default object. A
        // JsonException is rethrown as "malformed_response" with status 200.
        try { return GarvoraJson.Deserialize<T>(string.IsNullOrWhiteSpace(body) ? "{}" : body); }
        catch (JsonException) { throw new GuestChatApiException("malformed_response", 200); }
    }

    /// <summary>
    /// Escapes each query value so characters such as '&amp;' or '=' inside ids cannot split the
    /// query string.
    /// </summary>
    private static string Enc(string v) => Uri.EscapeDataString(v);
}
