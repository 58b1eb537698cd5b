using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Garvora.Business.Leads;

/// <summary>
/// The merged incoming-leads inbox: every way a visitor reaches the business owner — a
/// callback request, a storefront form, a popup entry or a contact-page message —
/// lands here in ONE feed with a New → In work → Done life cycle.
///
/// Everything in this class is PURE: wire-token mapping, defensive parsing of each
/// source's blob shape, the 90-day window, the mark/claim/link documents. It touches
/// no network and no clock except where a <c>now</c> is an explicit argument.
/// </summary>
public static class Leads
{
    /// <summary>The whole inbox window, in days.</summary>
    public const int WindowDays = 90;

    /// <summary>The two statuses an operator may write by hand. "new" and "in work" are derived from the lead's own state, never stored.</summary>
    public const string MarkDone = "done";
    /// <summary>
    /// Written by WithMark and compared ordinally in StateOf, so the case must match exactly.
    /// </summary>
    public const string MarkDismissed = "dismissed";

    /// <summary>Checkbox field values render as these glyphs.</summary>
    public const string Checked = "☑";
    public const string Unchecked = "☐";

    /// <summary>A channel's wire token; every channel without its own token reads as "message".</summary>
    public static string Wire(LeadChannel c) => c switch
    {
        LeadChannel.Callback => "callback",
        LeadChannel.Form => "form",
        LeadChannel.Popup => "popup",
        _ => "message",
    };

    /// <summary>Maps a wire token back to its channel; <c>null</c> on anything else.</summary>
    public static LeadChannel? ChannelOf(string? wire) => wire?.Trim().ToLowerInvariant() switch
    {
        "callback" => LeadChannel.Callback,
        "form" => LeadChannel.Form,
        "popup" => LeadChannel.Popup,
        "message" => LeadChannel.Message,
        _ => null,
    };

    /// <summary>The storage key of one owner's callbacks document.</summary>
    public static string CanonKey(string ownerId) => "users/" + ownerId + "/callbacks.json";

    /// <summary>The storage key of one owner's callback marks document.</summary>
    public static string StatusKey(string ownerId) => "users/" + ownerId + "/callbacks-status.json";

    /// <summary>A non-blank string member, trimmed; <c>null</c> for missing / null / non-string / blank.</summary>
    private static string? Str(this JsonObject o, string key) =>
        o[key] is JsonValue v && v.TryGetValue<string>(out var s) && !string.IsNullOrWhiteSpace(s) ? s.Trim() : null;

    /// <summary>A scalar as text — a string verbatim, any other scalar in its own JSON form (so a number or bool reads as content, not nothing).</summary>
    private static string? Prim(JsonNode? n) =>
        n is JsonValue v ? (v.TryGetValue<string>(out var s) ? s.Trim() : v.ToJsonString().Trim('"').Trim()) : null;

    /// <summary>The text as a JSON object; <c>null</c> for blank, malformed or non-object text.</summary>
    private static JsonObject? ParseObject(string? text)
    {
        // JsonNode.Parse reports malformed text as JsonException. Valid JSON that is an array or a
        // scalar falls to null through the "as".
        if (string.IsNullOrWhiteSpace(text)) return null;
        try { return JsonNode.Parse(text) as JsonObject; }
        catch (JsonException) { return null; }
    }

    // ── parsing: callbacks.json → callbacks ───────────────────────────

    /// <summary>
    /// <c>users/{ownerId}/callbacks.json</c> → this client's entries. Defensive like
    /// every reader here: a malformed blob or a missing field yields nothing, never a
    /// crash. The client filter is <c>locationId</c> verbatim, empty included.
    /// </summary>
    public static IReadOnlyList<Lead> ParseCallbacks(string? text, string locationId)
    {
        if (ParseObject(text)?["items"] is not JsonArray items) return [];
        var leads = new List<Lead>();
        foreach (var node in items)
        {
            if (node is not JsonObject e) continue;
            // An entry missing either id or phone is dropped. id becomes the mark key and the
            // claim target, and phone is the one contact channel a callback has.
            var id = e.Str("id"); if (id is null) continue;
            var phone = e.Str("phone"); if (phone is null) continue;
            // An entry without locationId compares as "". It matches only when the requested
            // locationId is itself empty.
            if ((e.Str("locationId") ?? "") != locationId) continue;
            leads.Add(new Lead
            {
                Channel = LeadChannel.Callback,
                Id = id,
                LocationId = locationId,
                Name = e.Str("name"),
                Phone = phone,
                At = e.Str("createdAt") ?? e.Str("notifiedAt"),
                PageUrl = e.Str("pageUrl"),
                Timing = e.Str("timing") ?? "now",
                PreferredTime = e.Str("preferredTime"),
            });
        }
        return leads;
    }

    /// <summary>
    /// Which callback ids <c>callbacks.json</c> still holds right now — the reconcile
    /// set for the operator's own mark document (see <see cref="WithMark"/>).
    /// </summary>
    public static IReadOnlySet<string> CallbackIds(string? text)
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        if (ParseObject(text)?["items"] is not JsonArray items)
            return ids;
        foreach (var node in items)
        {
            if (node is JsonObject e && e.Str("id") is { } id)
                ids.Add(id);
        }
        return ids;
    }

    // ── parsing + mutation: callbacks-status.json ─────────────────────

    /// <summary>
    /// <c>callbacks-status.json</c> parsed: <c>marks</c> → one <see cref="LeadMark"/>
    /// per entry that carries a status. Any document version is accepted.
    /// </summary>
    public static IReadOnlyDictionary<string, LeadMark> ParseMarks(string? text)
    {
        var marks = new Dictionary<string, LeadMark>(StringComparer.Ordinal);
        if (ParseObject(text)?["marks"] is not JsonObject obj)
            return marks;
        foreach (var (id, node) in obj)
        {
            if (node is not JsonObject m)
                continue;
            if (m.Str("status") is { } status)
                marks[id] = new LeadMark(status, m.Str("at") ?? "");
        }
        return marks;
    }

    /// <summary>
    /// A new copy of <paramref name="current"/> (the document already on disk,
    /// or <c>null</c>/garbage when there is nothing valid to start from) with one
    /// mark added or replaced. There is no clear operation: a wrong mark is fixed
    /// by setting the other status.
    ///
    /// Every existing mark whose id is not in <paramref name="liveIds"/> is pruned —
    /// its callback has aged out of <c>callbacks.json</c>. An empty set (no pull yet)
    /// prunes nothing. The mark written here is never pruned.
    /// </summary>
    public static string WithMark(string? current, string itemId, string status, IReadOnlySet<string> liveIds, string nowIso)
    {
        JsonObject? prev = ParseObject(current)?["marks"] as JsonObject;
        // Pruning switches off entirely for an empty set, so an empty live set keeps every old
        // mark rather than dropping them all.
        var prune = liveIds.Count > 0;
        var marks = new JsonObject();
        if (prev is not null)
            foreach (var (id, node) in prev)
            {
                // Skipping the target here and writing it after the loop keeps it even when
                // liveIds lacks it, and puts it last in the output.
                if (id == itemId)
                    continue; // replaced below
                if (prune && !liveIds.Contains(id))
                    continue; // aged-out callback
                // DeepClone is required: a JsonNode can belong to only one parent, and moving
                // prev's node into the new object would throw.
                marks[id] = node?.DeepClone();
            }
        marks[itemId] = new JsonObject { ["status"] = status, ["at"] = nowIso };
        return new JsonObject { ["version"] = 1, ["updatedAt"] = nowIso, ["marks"] = marks }.ToJsonString();
    }

    // ── parsing: forms, popup entries, contact messages ───────────────

    /// <summary>
    /// A submission's <c>values</c> array split into the contact fields (the first
    /// name, phone and email) and the remaining label + value pairs, in order.
    /// </summary>
    private static Values ValuesOf(JsonArray? arr)
    {
        string? name = null, phone = null, email = null;
        var fields = new List<LeadField>();
        foreach (var node in arr ?? new JsonArray())
        {
            if (node is not JsonObject f) continue;
            var value = f.Str("value"); if (value is null) continue;
            var kind = f.Str("kind") ?? "";
            var id = f.Str("id") ?? "";
            // With neither label nor id the label is "", and the summary line then reads ":
            // value".
            var label = f.Str("label") ?? id;
            // Checkbox is tested first, so a checkbox whose id is "phone" or "name" stays a field.
            // Only the first email, phone and name are lifted out; later ones fall through into
            // the field list under their label.
            if (kind == "checkbox")
                fields.Add(new LeadField(label, value == "yes" ? Checked : Unchecked));
            else if (kind == "email" && email is null)
                email = value;
            else if ((kind == "phone" || id == "phone") && phone is null)
                phone = value;
            else if (id == "name" && name is null)
                name = value;
            else
                fields.Add(new LeadField(label, value));
        }
        return new Values(name, phone, email, fields);
    }

    /// <summary>The fields as one "Label: value · …" line; <c>null</c> when there are none.</summary>
    private static string? SummaryOf(IReadOnlyList<LeadField> fields) =>
        fields.Count == 0 ? null : string.Join(" · ", fields.Select(f => f.Label + ": " + f.Value));

    /// <summary>
    /// The site-form export's <c>submissions</c> → form leads; a submission from an
    /// engagement campaign reads as a popup entry.
    /// </summary>
    public static IReadOnlyList<Lead> ParseForms(JsonObject? body, string locationId)
    {
        if (body?["submissions"] is not JsonArray items) return [];
        var leads = new List<Lead>();
        foreach (var node in items)
        {
            if (node is not JsonObject e) continue;
            var id = e.Str("id"); if (id is null || !IdRe.IsMatch(id)) continue;
            var source = e.Str("source") ?? "storefront";
            // A popup needs both the engagement source and a campaignId; an engagement row without
            // one stays a form lead. Popups carry no Group.
            var popup = source == "engagement" && e.Str("campaignId") is not null;
            var values = ValuesOf(e["values"] as JsonArray);
            leads.Add(new Lead
            {
                Channel = popup ? LeadChannel.Popup : LeadChannel.Form,
                Id = id,
                LocationId = locationId,
                Name = values.Name,
                Phone = values.Phone,
                Email = values.Email,
                At = e.Str("createdAt"),
                Summary = SummaryOf(values.Fields),
                Fields = values.Fields,
                PageUrl = e.Str("pageUrl"),
                Group = popup ? null : (e.Str("ruleLabel") ?? e.Str("title")),
                Captured = source == "site-form",
            });
        }
        return leads;
    }

    /// <summary>The engagement export's <c>leads</c> → popup entries; an entry without an email is skipped.</summary>
    public static IReadOnlyList<Lead> ParseEngagement(JsonObject? body, string locationId)
    {
        if (body?["leads"] is not JsonArray items) return [];
        var leads = new List<Lead>();
        foreach (var node in items)
        {
            if (node is not JsonObject e) continue;
            var id = e.Str("id"); if (id is null || !IdRe.IsMatch(id)) continue;
            var email = e.Str("email"); if (email is null) continue;
            var fields = new List<LeadField>();
            foreach (var c in e["custom"] as JsonArray ?? new JsonArray())
            {
                if (c is not JsonObject f) continue;
                var label = f.Str("label") ?? f.Str("id"); if (label is null) continue;
                // A non-string scalar keeps its JSON text, so 42 reads as "42" and true as "true".
                // A missing value becomes "", which drops a plain field but still renders a
                // checkbox as unchecked.
                var value = Prim(f["value"]) ?? "";
                // Unlike plain fields, a checkbox is always listed: any value other than "yes",
                // blank included, shows as the unchecked glyph.
                if (f.Str("kind") == "checkbox")
                    fields.Add(new LeadField(label, value == "yes" ? Checked : Unchecked));
                else if (value.Length > 0)
                    fields.Add(new LeadField(label, value));
            }
            leads.Add(new Lead
            {
                Channel = LeadChannel.Popup,
                Id = id,
                LocationId = locationId,
                Name = e.Str("name"),
                Phone = e.Str("phone"),
                Email = email,
                At = e.Str("createdAt"),
                Summary = SummaryOf(fields),
                Fields = fields,
                PageUrl = e.Str("pageUrl"),
                Unsubscribed = e.Str("unsubscribedAt") is not null,
            });
        }
        return leads;
    }

    /// <summary>
    /// The contact-page export's <c>messages</c> → message leads. A message without a
    /// valid id gets a local one built from its timestamp and position.
    /// </summary>
    public static IReadOnlyList<Lead> ParseMessages(JsonObject? body, string locationId)
    {
        if (body?["messages"] is not JsonArray items) return [];
        var leads = new List<Lead>();
        for (var i = 0; i < items.Count; i++)
        {
            if (items[i] is not JsonObject e) continue;
            var message = e.Str("message"); if (message is null) continue;
            var at = e.Str("createdAt");
            var rawId = e.Str("id");
            var id = rawId is not null && IdRe.IsMatch(rawId) ? rawId : null;
            leads.Add(new Lead
            {
                Channel = LeadChannel.Message,
                Id = id ?? "m-" + (at is null ? "x" : new string(at.Where(char.IsLetterOrDigit).ToArray())) + "-" + i.ToString(CultureInfo.InvariantCulture),
                LocalId = id is null,
                LocationId = locationId,
                Name = e.Str("name"),
                Email = e.Str("email"),
                At = at,
                Summary = message,
                PageUrl = e.Str("pageUrl"),
            });
        }
        return leads;
    }

    // ── parsing + mutation: claims.json (in-work lease) ───────────────

    /// <summary>
    /// <c>claims.json</c> parsed: <c>claims</c> → one <see cref="LeadClaim"/> per
    /// entry that names its claimant (<c>sub</c>), keyed by the claim key.
    /// </summary>
    public static IReadOnlyDictionary<string, LeadClaim> ParseClaims(JsonObject? body)
    {
        var claims = new Dictionary<string, LeadClaim>(StringComparer.Ordinal);
        if (body?["claims"] is not JsonObject obj)
            return claims;
        foreach (var (key, node) in obj)
        {
            if (node is not JsonObject e)
                continue;
            var sub = e.Str("sub");
            if (sub is null)
                continue;
            claims[key] = new LeadClaim(key, sub, e.Str("name") ?? "", e.Str("at") ?? "", e.Str("note"));
        }
        return claims;
    }

    /// <summary>
    /// The POST body for a claim OR release verb: <c>{ key, action: "claim"|"release" }</c>
    /// plus <c>force:true</c> only when <paramref name="force"/>.
    /// </summary>
    public static JsonObject ClaimBody(string key, bool release, bool force)
    {
        var o = new JsonObject { ["key"] = key, ["action"] = release ? "release" : "claim" };
        // When force is false the member is left out rather than written as false.
        if (force)
            o["force"] = true;
        return o;
    }

    // ── window, merge, state ──────────────────────────────────────────

    /// <summary>Is <paramref name="at"/> (ISO 8601) anywhere inside the <see cref="WindowDays"/>? Unparseable → out.</summary>
    public static bool InWindow(string? at, DateTimeOffset now) =>
        ParseInstant(at) is { } t && t >= now.AddDays(-WindowDays);

    /// <summary>
    /// Pools every source's leads into the one inbox: anything outside the window
    /// drops, each <see cref="Lead.RowKey"/> lists once, newest first.
    /// </summary>
    public static IReadOnlyList<Lead> Merge(IEnumerable<IReadOnlyList<Lead>> parts, DateTimeOffset now)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // The window test runs before seen.Add, so an out-of-window copy never claims a RowKey;
        // among in-window copies the first in source order is kept. Every surviving lead has a
        // parseable At, so the 0 sort fallback is never used.
        return parts.SelectMany(p => p)
            .Where(l => InWindow(l.At, now) && seen.Add(l.RowKey))
            .OrderByDescending(l => ParseInstant(l.At)?.ToUnixTimeMilliseconds() ?? 0)
            .ToList();
    }

    /// <summary>
    /// A lead's life-cycle state. The two explicit marks outrank the claim: a callback
    /// somebody marked done is done even if a stale claim lingers beside it.
    /// Otherwise a claim means In work and no claim means New.
    /// </summary>
    public static LeadState StateOf(Lead lead, IReadOnlyDictionary<string, LeadMark> marks,
        IReadOnlyDictionary<string, LeadClaim> claims)
    {
        // Marks exist only for callbacks and are keyed by bare id. A status other than the two
        // known marks falls through to the claim test.
        if (lead.Channel == LeadChannel.Callback && marks.TryGetValue(lead.Id, out var m))
        {
            if (m.Status == MarkDone) return LeadState.Done;
            if (m.Status == MarkDismissed) return LeadState.Dismissed;
        }
        return lead.ClaimKey is { } key && claims.ContainsKey(key) ? LeadState.InWork : LeadState.New;
    }

    /// <summary>New and In work both still need the operator.</summary>
    public static bool IsOpen(LeadState s) => s is LeadState.New or LeadState.InWork;

    // ── linking: push / link → a specific row ─────────────────────────

    /// <summary>
    /// The /leads deep link for a location and, when the source and id are known, one
    /// row; <c>null</c> when the location is missing or invalid.
    /// </summary>
    public static string? LinkPath(string? locationId, string? source, string? leadId)
    {
        var loc = locationId?.Trim() ?? "";
        if (loc.Length == 0 || !IdRe.IsMatch(loc)) return null;
        var id = leadId?.Trim();
        // An invalid row id is dropped silently and the link still opens the location.
        if (id is not null && !IdRe.IsMatch(id)) id = null;
        // The source tokens here match WebSource, not Wire, and each maps to a different link
        // prefix. Any other source, or a missing id, links to the location only.
        var item = source?.Trim() switch
        {
            "callback" when id is not null => "callback:" + id,
            "form" when id is not null => "site-form:" + id,
            "contact" when id is not null => "site-message:" + id,
            _ => null,
        };
        // EscapeDataString also encodes the colon. ("loc1", "callback", "cb-7") gives
        // "/leads?loc=loc1&lead=callback%3Acb-7".
        return "/leads?loc=" + Uri.EscapeDataString(loc) + (item is null ? "" : "&lead=" + Uri.EscapeDataString(item));
    }

    /// <summary>
    /// The path a push notification should open: built from its <c>loc</c> (or
    /// <c>locationId</c>), <c>source</c> and <c>leadId</c>, else the caller's default.
    /// </summary>
    /// <param name="fallback">The source's own default link.</param>
    public static string PushPath(IReadOnlyDictionary<string, string> data, string fallback)
    {
        // When "loc" is present, "locationId" is never consulted, even if loc fails validation. An
        // invalid loc then yields the fallback.
        var loc = data.GetValueOrDefault("loc") ?? data.GetValueOrDefault("locationId");
        return LinkPath(loc, data.GetValueOrDefault("source"), data.GetValueOrDefault("leadId")) ?? fallback;
    }

    /// <summary>Parses a <c>/leads?…</c> or <c>/customers?tab=callbacks</c> path; anything else yields <c>null</c> (open nowhere).</summary>
    public static LeadTarget? ParseLink(string? path)
    {
        var raw = path?.Trim() ?? "";
        // Only a site-relative path is accepted; a full URL starts with a scheme, not '/', and is
        // rejected.
        if (raw.Length == 0 || !raw.StartsWith('/')) return null;
        var q = raw.IndexOf('?');
        // Trailing slashes are trimmed, so "/leads/" routes the same as "/leads".
        var route = (q < 0 ? raw : raw[..q]).TrimEnd('/');
        var qs = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in (q < 0 ? "" : raw[(q + 1)..]).Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=');
            // A pair with no '=' or an empty name is ignored. A repeated name keeps its last
            // value.
            if (eq <= 0)
                continue;
            // '+' becomes a space before unescaping, matching form encoding, so a literal plus
            // must arrive as %2B.
            try { qs[pair[..eq]] = Uri.UnescapeDataString(pair[(eq + 1)..].Replace('+', ' ')); }
            catch (UriFormatException) { }
        }
        switch (route)
        {
            // The callbacks tab lands on the callback channel without a specific row.
            case "/customers":
                return qs.GetValueOrDefault("tab") == "callbacks" ? new LeadTarget(null, LeadChannel.Callback, null) : null;
            case "/leads": break;
            default: return null;
        }
        var loc = qs.GetValueOrDefault("loc");
        // Unlike LinkPath, loc is not trimmed here, so surrounding whitespace fails IdRe and
        // leaves the location null.
        var locationId = loc is not null && IdRe.IsMatch(loc) ? loc : null;
        var lead = qs.GetValueOrDefault("lead")?.Trim() ?? "";
        var colon = lead.IndexOf(':');
        var channel = colon < 0 ? "" : lead[..colon];
        // A lead value without a colon yields neither channel nor id, and the target opens no
        // specific row.
        var id = colon < 0 ? null as string : lead[(colon + 1)..];
        if (id is not null && !IdRe.IsMatch(id)) id = null;
        LeadChannel? mapped = channel switch
        {
            "callback" => LeadChannel.Callback,
            "site-form" or "popup" => LeadChannel.Form,
            "site-message" => LeadChannel.Message,
            _ => null,
        };
        // Even with every part null a target is returned, since the route itself was recognised.
        return new LeadTarget(locationId, mapped, id);
    }

    /// <summary>
    /// Finds the row a <see cref="ParseLink"/> target points at — by id and channel
    /// first, falling back to the bare id alone.
    /// </summary>
    public static Lead? Find(IReadOnlyList<Lead> leads, LeadTarget target)
    {
        var id = target.Id;
        if (id is null)
            return null;
        // The channel filter applies only when the target names one. The bare-id fallback still
        // finds a row whose channel differs from the mapped one.
        return leads.FirstOrDefault(l => l.Id == id && (target.Channel is not { } c || l.Channel == c))
            ?? leads.FirstOrDefault(l => l.Id == id);
    }

    /// <summary>The <c>source</c> token a link uses for a channel; <c>null</c> for a channel without one.</summary>
    public static string? WebSource(LeadChannel c) => c switch
    {
        LeadChannel.Callback => "callback",
        LeadChannel.Form => "form",
        LeadChannel.Message => "contact",
        _ => null,
    };

    // ── time ──────────────────────────────────────────────────────────

    /// <summary>An ISO 8601 instant, assumed UTC when it carries no offset; <c>null</c> when blank or unparseable.</summary>
    public static DateTimeOffset? ParseInstant(string? iso) =>
        !string.IsNullOrWhiteSpace(iso)
        && DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var t)
            ? t : null;

    /// <summary>The instant in <paramref name="zone"/>: just the time for today, day and month otherwise; <c>null</c> when unparseable.</summary>
    public static string? FormatTime(string? iso, TimeZoneInfo zone, DateTimeOffset now)
    {
        if (ParseInstant(iso) is not { } t) return null;
        var local = TimeZoneInfo.ConvertTime(t, zone);
        // "Today" is decided in the target zone: 23:30 UTC seen from UTC+3 is 02:30 the next local
        // day.
        var today = TimeZoneInfo.ConvertTime(now, zone).Date;
        return local.ToString(local.Date == today ? "HH:mm" : "dd.MM HH:mm", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A claim key: <c>{scope}:{id}</c>, scope 2–20 lowercase letters, id bounded by
    /// the same token charset <see cref="IdRe"/> uses.
    /// </summary>
    internal static readonly Regex ClaimKeyRe = new("^[a-z]{2,20}:[A-Za-z0-9._:-]{1,120}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Producer ids as the exports key rows by: loose enough for uuids and <c>cb-…</c>
    /// ids, tight enough that a value with a path separator or whitespace never passes.
    /// </summary>
    private static readonly Regex IdRe = new("^[A-Za-z0-9._:-]{1,128}$", RegexOptions.CultureInvariant);

    /// <summary>A submission's contact fields and the remaining label + value pairs.</summary>
    private sealed record Values(string? Name, string? Phone, string? Email, IReadOnlyList<LeadField> Fields);
}
