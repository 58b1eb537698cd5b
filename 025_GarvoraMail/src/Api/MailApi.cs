/*
 * Wraps a mail transport in typed calls. Each public method builds a route from escaped path
 * segments and a Query string, plus an optional JSON body. The request goes through GetAsync or
 * the private SendAsync to SendRawAsync, which calls the transport once and turns any failed
 * response into a MailApiException through Error. Decode then maps a successful body onto the
 * result record. Calls share no state beyond the transport given to the constructor.
 */
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Json;

namespace Garvora.Mail.Api;

/// <summary>Filters for `GET /search`; each set value becomes one query
/// parameter of the route.</summary>
public sealed record MailSearchQuery
{
    /// <summary>
    /// An empty mailbox id is left out of the query string, because Query.Add drops empty values
    /// unless told to keep them.
    /// </summary>
    public string MailboxId { get; init; } = "";
    /// <summary>
    /// Defaults to empty rather than null, and SearchAsync adds it with keepEmpty, so `q=` is still
    /// sent when no text is given. Only an explicit null leaves the parameter out.
    /// </summary>
    public string? Q { get; init; } = "";
    public string? Folder { get; init; }
    public string? FolderId { get; init; }
    public bool Unread { get; init; }
    public bool Attachments { get; init; }
    public string? Tag { get; init; }
    public IReadOnlyList<string>? Tags { get; init; }
    public string? Cursor { get; init; }
}

/// <summary>Garvora Mail's typed surface over the mail transport. Each call
/// maps to one verb and route of the server.</summary>
public sealed class MailApi
{
    /// <summary>
    /// The only state of the class; every request, read or write, reaches it through SendRawAsync.
    /// </summary>
    private IMailTransport transport;

    public MailApi(IMailTransport transport) { this.transport = transport; }

    // ---- reads ------------------------------------------------------------
    public async Task<MailboxList> MailboxesAsync(CancellationToken ct = default) =>
        Decode<MailboxList>(await GetAsync("/mailboxes", ct).ConfigureAwait(false));

    public async Task<MailMessagePage> MessagesAsync(MailListQuery q, CancellationToken ct = default)
    {
        Query query = new Query()
            .Add("mailboxId", q.MailboxId).Add("folder", q.Folder).Add("folderId", q.FolderId)
            .Add("view", q.View).Add("label", q.Label).Add("cursor", q.Cursor)
            .Add("limit", q.Limit is { } limit ? Math.Clamp(limit, 1, 200).ToString() : null);
        return Decode<MailMessagePage>(await GetAsync($"/messages{query}", ct).ConfigureAwait(false));
    }

    public async Task<MailSearchPage> SearchAsync(MailSearchQuery q, CancellationToken ct = default)
    {
        Query query = new Query()
            .Add("mailboxId", q.MailboxId).Add("q", q.Q, keepEmpty: true).Add("folder", q.Folder)
            .Add("folderId", q.FolderId)
            .Add("unread", q.Unread ? "1" : null).Add("attachments", q.Attachments ? "1" : null)
            .Add("tag", q.Tag).Add("tags", q.Tags is { Count: > 0 } t ? string.Join(",", t) : null)
            .Add("cursor", q.Cursor);
        return Decode<MailSearchPage>(await GetAsync($"/search{query}", ct).ConfigureAwait(false));
    }

    /// <summary>
    /// Status is optional; a null or empty status sends only the mailbox id.
    /// </summary>
    public async Task<MailDraftList> DraftsAsync(string mailboxId, string? status = null,
        CancellationToken ct = default)
    {
        Query query = new Query().Add("mailboxId", mailboxId).Add("status", status);
        return Decode<MailDraftList>(await GetAsync($"/drafts{query}", ct).ConfigureAwait(false));
    }

    // ---- message reads ----------------------------------------------------
    public async Task<MailMessage> MessageAsync(string mailboxId, string folder, string messageId,
        CancellationToken ct = default) =>
        Decode<MailMessage>(await GetAsync($"/messages/{Seg(messageId)}{MsgQuery(mailboxId, folder)}", ct)
            .ConfigureAwait(false));

    public async Task<MailInlineImages> InlineImagesAsync(string mailboxId, string folder,
        string messageId, CancellationToken ct = default) =>
        Decode<MailInlineImages>(await GetAsync(
            $"/messages/{Seg(messageId)}/attachments/inline{MsgQuery(mailboxId, folder)}", ct).ConfigureAwait(false));

    public async Task<MailAttachmentLink> AttachmentLinkAsync(string mailboxId, string folder,
        string messageId, int index, bool download = false, CancellationToken ct = default)
    {
        Query query = new Query().Add("mailboxId", mailboxId).Add("folder", folder)
            .Add("json", "1").Add("download", download ? "1" : null);
        return Decode<MailAttachmentLink>(
            await GetAsync($"/messages/{Seg(messageId)}/attachments/{index}{query}", ct).ConfigureAwait(false));
    }

    public async Task<MailAttachmentArchive> AttachmentArchiveAsync(string mailboxId, string folder,
        string messageId, CancellationToken ct = default) =>
        Decode<MailAttachmentArchive>(await SendAsync(HttpMethod.Post,
            $"/messages/{Seg(messageId)}/attachments/archive{MsgQuery(mailboxId, folder)}",
            new JsonObject { ["scope"] = "files" }, ct).ConfigureAwait(false));

    public async Task<MailTranslation> TranslateAsync(string mailboxId, string folder, string messageId,
        string targetLang, CancellationToken ct = default) =>
        Decode<MailTranslation>(await SendAsync(HttpMethod.Post, $"/messages/{Seg(messageId)}/translate",
            new JsonObject { ["mailboxId"] = mailboxId, ["folder"] = folder, ["targetLang"] = targetLang },
            ct).ConfigureAwait(false));

    public Task MarkReadAsync(string mailboxId, string messageId, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Post, $"/messages/{Seg(messageId)}/read",
            new JsonObject { ["mailboxId"] = mailboxId }, ct);

    public Task MarkUnreadAsync(string mailboxId, string messageId, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Post, $"/messages/{Seg(messageId)}/unread",
            new JsonObject { ["mailboxId"] = mailboxId }, ct);

    public async Task<MailReadAllResult> ReadAllAsync(string mailboxId, CancellationToken ct = default) =>
        Decode<MailReadAllResult>(await SendAsync(HttpMethod.Post, "/read-all",
            new JsonObject { ["mailboxId"] = mailboxId }, ct).ConfigureAwait(false));

    public async Task<IReadOnlyList<string>> SetTagsAsync(string mailboxId, string folder,
        string messageId, IEnumerable<string> tags, CancellationToken ct = default)
    {
        JsonArray arr = new JsonArray();
        foreach (string t in tags) arr.Add(t);
        MailTagsResult result = Decode<MailTagsResult>(await SendAsync(HttpMethod.Put,
            $"/messages/{Seg(messageId)}/tags",
            new JsonObject { ["mailboxId"] = mailboxId, ["folder"] = folder, ["tags"] = arr }, ct)
            .ConfigureAwait(false));
        // Callers get only the tag list from the server's reply, not the whole result record.
        return result.Tags;
    }

    public Task MoveToFolderAsync(string mailboxId, string messageId, string folderId,
        CancellationToken ct = default) =>
        SendAsync(HttpMethod.Post, $"/messages/{Seg(messageId)}/folder",
            new JsonObject { ["mailboxId"] = mailboxId, ["folderId"] = folderId }, ct);

    public Task SnoozeAsync(string mailboxId, string messageId, DateTimeOffset? until,
        CancellationToken ct = default) =>
        SendAsync(HttpMethod.Post, $"/messages/{Seg(messageId)}/snooze",
            new JsonObject
            {
                ["mailboxId"] = mailboxId,
                ["until"] = until?.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture) ?? string.Empty,
            }, ct);

    // ---- message mutations ------------------------------------------------
    public Task TrashAsync(string mailboxId, string folder, string messageId, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Post, $"/messages/{Seg(messageId)}/trash",
            new JsonObject { ["mailboxId"] = mailboxId, ["folder"] = folder }, ct);

    public Task RestoreAsync(string mailboxId, string folder, string messageId, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Post, $"/messages/{Seg(messageId)}/restore",
            new JsonObject { ["mailboxId"] = mailboxId, ["folder"] = folder }, ct);

    public Task DeleteForeverAsync(string mailboxId, string folder, string messageId,
        CancellationToken ct = default) =>
        SendAsync(HttpMethod.Delete, $"/messages/{Seg(messageId)}{MsgQuery(mailboxId, folder)}",
            body: null, ct);

    public async Task<MailTrashEmptyResult> EmptyTrashAsync(string mailboxId, CancellationToken ct = default) =>
        Decode<MailTrashEmptyResult>(await SendAsync(HttpMethod.Post, "/trash/empty",
            new JsonObject { ["mailboxId"] = mailboxId }, ct).ConfigureAwait(false));

    public async Task<MailUploadTicket> UploadTicketAsync(string mailboxId, string name, string mime,
        long size, CancellationToken ct = default) =>
        Decode<MailUploadTicket>(await SendAsync(HttpMethod.Post, "/uploads",
            new JsonObject { ["mailboxId"] = mailboxId, ["name"] = name, ["mime"] = mime, ["size"] = size }, ct)
            .ConfigureAwait(false));

    /// <summary>
    /// Serializes the whole request with GarvoraJson instead of building a JsonObject; overload
    /// resolution picks the private helper only for the HttpMethod signature.
    /// </summary>
    public async Task<MailSendResult> SendAsync(MailSendRequest request, CancellationToken ct = default) =>
        Decode<MailSendResult>(
            await SendRawAsync(HttpMethod.Post, "/send", GarvoraJson.Serialize(request), ct).ConfigureAwait(false));

    public async Task<MailServerDraft> DraftAsync(string mailboxId, string draftId, CancellationToken ct = default) =>
        Decode<MailServerDraft>(await GetAsync($"/drafts/{Seg(draftId)}{new Query().Add("mailboxId", mailboxId)}", ct)
            .ConfigureAwait(false));

    public async Task<MailServerDraft> SaveDraftAsync(string? draftId, MailDraftInput input,
        CancellationToken ct = default) =>
        Decode<MailServerDraft>(await SendRawAsync(HttpMethod.Put,
            $"/drafts/{(string.IsNullOrEmpty(draftId) ? "new" : Seg(draftId!))}",
            GarvoraJson.Serialize(input), ct).ConfigureAwait(false));

    public Task DeleteDraftAsync(string mailboxId, string draftId, CancellationToken ct = default) =>
        SendRawAsync(HttpMethod.Delete, $"/drafts/{Seg(draftId)}{new Query().Add("mailboxId", mailboxId)}",
            null, ct);

    public async Task<string> SendDraftAsync(string mailboxId, string draftId, CancellationToken ct = default)
    {
        MailSendResult result = Decode<MailSendResult>(await SendAsync(HttpMethod.Post,
            $"/drafts/{Seg(draftId)}/send", new JsonObject { ["mailboxId"] = mailboxId }, ct).ConfigureAwait(false));
        // Only the message id of the sent draft is returned.
        return result.MessageId;
    }

    public async Task<MailServerDraft> UnscheduleAsync(string mailboxId, string draftId,
        CancellationToken ct = default) =>
        Decode<MailServerDraft>(await SendAsync(HttpMethod.Post, $"/drafts/{Seg(draftId)}/unschedule",
            new JsonObject { ["mailboxId"] = mailboxId }, ct).ConfigureAwait(false));

    public async Task<MailNotifySettings> NotifySettingsAsync(CancellationToken ct = default) =>
        Decode<MailNotifySettings>(await GetAsync("/notify", ct).ConfigureAwait(false));

    public async Task<MailNotifySettings> SetNotifyModeAsync(string mailboxId, string mode,
        CancellationToken ct = default) =>
        Decode<MailNotifySettings>(await SendAsync(HttpMethod.Put, $"/notify/{Seg(mailboxId)}",
            new JsonObject { ["mode"] = mode }, ct).ConfigureAwait(false));

    public async Task<MailNotifySettings> SetNotifyPreviewAsync(string preview, CancellationToken ct = default) =>
        Decode<MailNotifySettings>(await SendAsync(HttpMethod.Put, "/notify",
            new JsonObject { ["preview"] = preview }, ct).ConfigureAwait(false));

    /// <summary>
    /// Builds the shared query for message routes. It yields an empty string when both values are
    /// empty, so the route then has no `?`.
    /// </summary>
    private static string MsgQuery(string mailboxId, string folder) =>
        new Query().Add("mailboxId", mailboxId).Add("folder", folder).ToString();

    private Task<string> GetAsync(string path, CancellationToken ct) =>
        SendRawAsync(HttpMethod.Get, path, null, ct);

    /// <summary>
    /// A null body becomes null JSON, so the transport gets no payload, which DELETE calls rely on.
    /// </summary>
    private Task<string> SendAsync(HttpMethod method, string path, JsonObject? body, CancellationToken ct) =>
        SendRawAsync(method, path, body?.ToJsonString(), ct);

    // A 401 with an empty body → unauthorized.
    private async Task<string> SendRawAsync(HttpMethod method, string path, string? json,
        CancellationToken ct)
    {
        MailHttpResponse response = await transport.SendAsync(method, path, json, ct).ConfigureAwait(false);
        // A 401 with an empty body is reported as "unauthorized" without trying to parse it. A 401
        // that carries a body goes through Error like any other failure.
        if (response.Status == 401 && response.Body.Length == 0)
        {
            throw new MailApiException("unauthorized", 401);
        }
        // Every non-Ok response becomes an exception, so callers of Decode only ever see success
        // bodies.
        if (!response.Ok) throw Error(response);
        return response.Body;
    }

    internal static MailApiException Error(MailHttpResponse r)
    {
        // The title is the server's `error` value when there is one; otherwise the message falls
        // back to `http_<status>`.
        MailErrorBody? body = null;
        string? title = null;
        try
        {
            // A body that isn't JSON, including an empty one, makes JsonNode.Parse throw
            // JsonException, which is caught below. The body record is only read when an `error`
            // property exists.
            if (JsonNode.Parse(r.Body) is JsonObject obj && obj["error"] is { } e)
            {
                // A string error is used as-is, and any other JSON value is kept as its JSON text.
                // For example, {"error":{"code":3}} gives the title {"code":3}.
                title = e is JsonValue v && v.TryGetValue(out string? s) ? s : e.ToJsonString();
                GarvoraJson.TryDeserialize<MailErrorBody>(r.Body, out body);
            }
        }
        catch (System.Text.Json.JsonException) { }
        // An empty `title` falls back to the flattened status.
        return new MailApiException(string.IsNullOrEmpty(title) ? $"http_{r.Status}" : title!,
            r.Status, body);
    }

    internal static T Decode<T>(string body)
    {
        try
        {
            // An empty or whitespace-only success body is decoded as "{}", so callers get a record
            // with default values instead of an exception.
            return GarvoraJson.Deserialize<T>(string.IsNullOrWhiteSpace(body) ? "{}" : body);
        }
        catch (System.Text.Json.JsonException)
        {
            // A body that doesn't parse as T is reported with status 200, whatever the real
            // success status was.
            throw new MailApiException("malformed_response", 200, null);
        }
    }

    /// <summary>
    /// Escapes the whole value as one path segment. For example, "a/b" becomes "a%2Fb", so an id
    /// can't add route segments.
    /// </summary>
    private static string Seg(string v) => Uri.EscapeDataString(v);

    /// <summary>
    /// Builds a query string one pair at a time; each Add returns the same instance so calls chain.
    /// </summary>
    private sealed class Query
    {
        private readonly StringBuilder _sb = new StringBuilder();

        public Query Add(string key, string? value, bool keepEmpty = false)
        {
            // Null is always skipped; empty is skipped unless keepEmpty is true.
            if (value == null || (value.Length == 0 && !keepEmpty)) return this;
            // The first pair starts with '?' and later pairs with '&'. For example,
            // Add("mailboxId","a b").Add("folder","x") gives "?mailboxId=a%20b&folder=x". Keys are
            // appended without escaping.
            _sb.Append(_sb.Length == 0 ? '?' : '&').Append(key).Append('=')
                .Append(Uri.EscapeDataString(value));
            return this;
        }

        // Values are already %XX-encoded by Add.
        public override string ToString() => _sb.ToString();

        /// <summary>
        /// Lets a Query be passed wherever a string is expected; it yields the same text as
        /// ToString.
        /// </summary>
        public static implicit operator string(Query q) => q.ToString();
    }
}
