using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Garvora.Business.Data;
using Garvora.Core.Storage;

namespace Garvora.Business.Leads;

/// <summary>
/// The Leads screen's I/O. Reads: form, popup and message leads and the
/// claims go through the API; callback leads and their status marks are the
/// tenant's own objects in the data bucket. Writes are the per-lead mark
/// object and the claim routes.
/// </summary>
public sealed class LeadsRepository(BusinessEnv env)
{
    public const string FormsPath = "/admin/commerce/forms/list";
    public const string ContactPath = "/admin/commerce/contact/list";
    public const string EngagementPath = "/admin/commerce/engagement/leads";
    public const string ClaimsPath = "/admin/work-chat/ops-claims";

    /// <summary>
    /// Total tries, counting the first.
    /// </summary>
    private const int CasAttempts = 3;

    /// <summary>
    /// Shared empty results, so failed reads allocate nothing.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, LeadMark> NoMarks =
        new Dictionary<string, LeadMark>();

    private static readonly IReadOnlySet<string> NoIds = new HashSet<string>();

    /// <summary>The signed-in cashier's token subject — the chat claim owner.</summary>
    public async Task<string> MySubAsync(CancellationToken ct = default)
    {
        // Any failure except cancellation gives an empty subject, which matches no claim owner;
        // cancellation still propagates.
        try { return await env.Sessions.CurrentUserSubAsync(ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException) { return ""; }
    }

    /// <summary>Read every channel and merge. One round-trip per surface.</summary>
    public async Task<LeadsSnapshot> LoadAsync(string locationId, CancellationToken ct = default)
    {
        // Escaped once for the query string and the path; the JSON bodies take the raw id.
        var loc = Uri.EscapeDataString(locationId);

        var callbacksTask = ReadCallbacksAsync(locationId, ct);
        var formsTask = CallAsync(HttpMethod.Post, FormsPath, new JsonObject
        {
            ["locationId"] = locationId,
            ["sources"] = new JsonArray([.. FormSources.Select(s => (JsonNode)JsonValue.Create(s)!)]),
        }, ct);
        // Popup leads from the last 90 days, at most 500.
        var popupsTask = CallAsync(HttpMethod.Get,
            $"{EngagementPath}?locationId={loc}&days={90}&limit=500", null, ct);
        var messagesTask = CallAsync(HttpMethod.Post, ContactPath,
            new JsonObject { ["locationId"] = locationId }, ct);
        var claimsTask = CallAsync(HttpMethod.Get, $"{ClaimsPath}/{loc}", null, ct);

        // The readers turn failures into a ChannelRead instead of throwing; once WhenAll returns,
        // every Result below is already complete and does not block.
        await Task.WhenAll(callbacksTask, formsTask, popupsTask, messagesTask, claimsTask)
            .ConfigureAwait(false);

        var callbacks = callbacksTask.Result;
        var forms = formsTask.Result;
        var popups = popupsTask.Result;
        var messages = messagesTask.Result;
        var claims = claimsTask.Result;

        // A channel that was not read contributes no leads; its state is reported in the channel
        // map instead.
        IReadOnlyList<Lead> formLeads = forms.Read == ChannelRead.Ok
            ? Leads.ParseForms(forms.Body, locationId)
            : [];
        IReadOnlyList<Lead> popupLeads = popups.Read == ChannelRead.Ok
            ? Leads.ParseEngagement(popups.Body, locationId)
            : [];
        IReadOnlyList<Lead> messageLeads = messages.Read == ChannelRead.Ok
            ? Leads.ParseMessages(messages.Body, locationId)
            : [];

        // Popups count as read once either of the two calls succeeded.
        var popupRead = popups.Read == ChannelRead.Ok || forms.Read == ChannelRead.Ok
            ? ChannelRead.Ok
            : popups.Read;

        var merged = Leads.Merge(
            [callbacks.Leads, formLeads, popupLeads, messageLeads], env.Clock.GetUtcNow());

        // The final flag separates "no claims" from "claims unknown", since both give an empty
        // map.
        return new LeadsSnapshot(
            merged,
            callbacks.Marks,
            claims.Read == ChannelRead.Ok ? Leads.ParseClaims(claims.Body) : new Dictionary<string, LeadClaim>(),
            callbacks.LiveIds,
            new Dictionary<LeadChannel, ChannelRead>
            {
                [LeadChannel.Callback] = callbacks.Read,
                [LeadChannel.Form] = forms.Read,
                [LeadChannel.Popup] = popupRead,
                [LeadChannel.Message] = messages.Read,
            },
            claims.Read == ChannelRead.Ok);
    }

    // -----------------------------------------------------------
    // Callback leads — the tenant's own object, plus its status marks
    // -----------------------------------------------------------

    private async Task<CallbackRead> ReadCallbacksAsync(string locationId, CancellationToken ct)
    {
        string owner;
        try { owner = await env.OwnerIdAsync(ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException) { owner = ""; }
        // A blank owner would give a storage key with no tenant, so stop before touching storage.
        if (string.IsNullOrWhiteSpace(owner))
            return new([], NoMarks, NoIds, ChannelRead.Failed);

        string leadsText;
        try
        {
            leadsText = await env.Storage.DownloadTextAsync(env.DataBucket, Leads.CanonKey(owner), ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A missing leads object means no callbacks yet, so it reads as Ok with an empty list,
            // not as a failure.
            return StorageReadFailures.Classify(ex) switch
            {
                StorageReadFailure.NotFound => new([], NoMarks, NoIds, ChannelRead.Ok),
                StorageReadFailure.Denied => new([], NoMarks, NoIds, ChannelRead.Denied),
                _ => new([], NoMarks, NoIds, ChannelRead.Failed),
            };
        }

        // The mark object is optional: every lead shows NEW until one exists.
        IReadOnlyDictionary<string, LeadMark> marks;
        try
        {
            var statusText = await env.Storage.DownloadTextAsync(env.DataBucket,
                Leads.StatusKey(owner), ct).ConfigureAwait(false);
            marks = Leads.ParseMarks(statusText);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure reading marks, including forbidden, is treated like a missing object,
            // and the callback channel still reports Ok.
            marks = NoMarks;
        }

        var leads = Leads.ParseCallbacks(leadsText, locationId);
        // The ids come from the raw text, not the parsed leads; the caller passes them back to
        // MarkCallbackAsync as liveIds.
        var ids = Leads.CallbackIds(leadsText);
        return new(leads, marks, ids, ChannelRead.Ok);
    }

    /// <summary>
    /// Write the mark object for one lead. Read, adjust, write back: the
    /// dashboard writes the same object too, so another cashier can land a
    /// change on the same instant.
    /// </summary>
    public async Task<LeadWrite> MarkCallbackAsync(
        string leadId, string status, IReadOnlySet<string> liveIds, CancellationToken ct = default)
    {
        string owner;
        try { owner = await env.OwnerIdAsync(ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException) { return LeadWrite.Failed; }
        // With no owner there is no mark key to write to.
        if (string.IsNullOrWhiteSpace(owner)) return LeadWrite.Failed;

        var key = Leads.StatusKey(owner);
        var bucket = env.DataBucket;

        // Send If-Match with the ETag we read and, on a 412, re-read and
        // re-apply. A store without conditional writes gets a plain write.
        var cond = env.Storage as IS3ConditionalStoring;
        // Compare-and-swap loop: up to CasAttempts tries in total, each starting from a fresh
        // read. Only a failed precondition loops; any other outcome returns from inside the loop.
        for (var attempt = 0; attempt < CasAttempts; attempt++)
        {
            string? current = null;
            string? etag = null;
            try
            {
                if (cond is not null)
                {
                    (current, etag) = await cond.DownloadTextWithEtagAsync(bucket, key, ct)
                        .ConfigureAwait(false);
                }
                else
                {
                    current = await env.Storage.DownloadTextAsync(bucket, key, ct)
                        .ConfigureAwait(false);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A missing mark object is the empty map.
                var read = StorageReadFailures.Classify(ex);
                // NotFound leaves current and etag null, so WithMark starts from an empty map and
                // the upload carries no ETag.
                if (read is StorageReadFailure.NotFound) { /* empty map */ }
                else return read == StorageReadFailure.Denied ? LeadWrite.Denied : LeadWrite.Failed;
            }

            // The mark map is rebuilt from the object just read on every attempt, so a change
            // another cashier landed between tries is kept rather than overwritten.
            var updated = Leads.WithMark(current, leadId, status, liveIds, env.NowIso());
            try
            {
                if (cond is not null)
                    await cond.UploadTextConditionalAsync(bucket, key, updated, etag, ct)
                        .ConfigureAwait(false);
                else
                    await env.Storage.UploadTextAsync(bucket, key, updated, ct).ConfigureAwait(false);
                return LeadWrite.Ok;
            }
            catch (S3PreconditionFailedException)
            {
                // Running out of attempts falls through to Failed below rather than writing
                // unconditionally.
                continue; // a cashier won the race — re-read, re-apply
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A write error other than a failed precondition ends the loop at once.
                return StorageReadFailures.Classify(ex) == StorageReadFailure.Denied
                    ? LeadWrite.Denied : LeadWrite.Failed;
            }
        }

        // Reached only after every attempt lost the race.
        return LeadWrite.Failed;
    }

    // -----------------------------------------------------------
    // Claims
    // -----------------------------------------------------------

    /// <summary>
    /// Claim or release one lead through the shared claim routes: the same
    /// key as the dashboard's ops-claims and chat pages. A 409 is someone
    /// else holding it — reported as the refusal it is, never retried.
    /// </summary>
    public async Task<(LeadWrite Write, IReadOnlyDictionary<string, LeadClaim>? Claims)> ClaimAsync(
        string locationId, string key, bool release, bool force, CancellationToken ct = default)
    {
        ApiResponse response;
        try
        {
            response = await env.ApiAsync(HttpMethod.Post, $"{ClaimsPath}/{Uri.EscapeDataString(locationId)}",
                Leads.ClaimBody(key, release, force), ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return (LeadWrite.Failed, null);
        }

        if (response.Ok) return (LeadWrite.Ok, Leads.ParseClaims(BusinessEnv.ParseObject(response.Body)));
        // Only a 409 carrying this code counts as a refusal; any other 409 is reported as Failed.
        if (response.Status == 409 && ErrorCode(response.Body) == "claimed_by_other")
            return (LeadWrite.ClaimedByOther, null);
        if (response.Status is 401 or 403) return (LeadWrite.Denied, null);
        return (LeadWrite.Failed, null);
    }

    /// <summary>The dashboard's error/code vocabulary at the top level — the shape its real client reads.</summary>
    internal static string? ErrorCode(string body)
    {
        var o = BusinessEnv.ParseObject(body);
        // "error" is checked before "code", so a body with both yields the error. Blank values are
        // skipped and a non-object body gives null.
        foreach (var key in new[] { "error", "code" })
        {
            if (o?[key] is JsonValue v && v.TryGetValue<string>(out var s) && !string.IsNullOrWhiteSpace(s))
                return s.Trim();
        }

        return null;
    }

    /// <summary>One API call, read as a channel result: OK with its body, denied, or failed.</summary>
    private async Task<Reply> CallAsync(HttpMethod method, string path, JsonObject? body, CancellationToken ct)
    {
        try
        {
            var response = await env.ApiAsync(method, path, body, ct).ConfigureAwait(false);
            if (response.Ok) return new Reply(ChannelRead.Ok, BusinessEnv.ParseObject(response.Body));
            // Only 401 and 403 count as denied; every other non-OK status is a failure, and
            // neither keeps the body.
            return new Reply(response.Status is 401 or 403 ? ChannelRead.Denied : ChannelRead.Failed, null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new Reply(ChannelRead.Failed, null);
        }
    }

    // -----------------------------------------------------------
    // Replies travel as records
    // -----------------------------------------------------------

    private sealed record Reply(ChannelRead Read, JsonObject? Body);

    private sealed record CallbackRead(
        IReadOnlyList<Lead> Leads,
        IReadOnlyDictionary<string, LeadMark> Marks,
        IReadOnlySet<string> LiveIds,
        ChannelRead Read);

    public static readonly IReadOnlyList<string> FormSources = ["storefront", "site-form", "engagement"];
}
