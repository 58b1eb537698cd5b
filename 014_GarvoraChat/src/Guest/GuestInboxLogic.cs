using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Garvora.Chat.Guest;

/// <summary>Pending-send bookkeeping.</summary>
public sealed record PendingMessage(GuestMessage Message, long SentAtMs)
{
    /// <summary>A queued copy of a message of <paramref name="type"/>, its id under <see cref="GuestMessage.PendingPrefix"/>.</summary>
    public PendingMessage(string id, string text, long sentAtMs, string type)
        : this(new GuestMessage { MessageId = GuestMessage.PendingPrefix + id, Type = type, Content = text }, sentAtMs) { }
}

/// <summary>Pure inbox-triage helpers: queue views, filtering, assignee candidates, pending reconciliation, activity text, snooze math.</summary>
public static class GuestInboxLogic
{
    /// <summary>Per-view entry count and how many of those entries have unread messages.</summary>
    public sealed record Count(int Total, int Unread);

    // -- snooze presets -----------------------------------------------------

    /// <summary>Snooze presets for the operator UI: one / four hours / tomorrow 09:00 / next week Mon 09:00.</summary>
    public enum SnoozePreset
    {
        /// <summary>One hour ahead.</summary>
        Hour,

        /// <summary>Four hours ahead.</summary>
        FourHours,

        /// <summary>Tomorrow 09:00 local.</summary>
        Tomorrow,

        /// <summary>Next local Monday 09:00 (a week out when today is Monday).</summary>
        NextWeek,
    }

    // -- snooze + filters ---------------------------------------------------

    /// <summary>Parse a round-trip ISO string to epoch ms. Null when empty or unparsable.</summary>
    public static long? ParseIsoMs(string? raw)
    {
        if (string.IsNullOrEmpty(raw)) return null;
        // A string with no offset is read as UTC rather than machine-local time, so the same
        // string gives the same epoch ms on every host.
        return DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed)
            ? parsed.ToUnixTimeMilliseconds()
            : (long?)null;
    }

    /// <summary>True while an entry's snooze mark is still in the future at <paramref name="nowMs"/>.</summary>
    public static bool IsSnoozedNow(GuestInboxEntry entry, long nowMs)
    {
        var until = ParseIsoMs(entry.SnoozedUntil);
        // A mark equal to now already counts as expired. An unparsable or empty mark never
        // snoozes.
        return until is { } u && u > nowMs;
    }

    /// <summary>Whether an entry belongs to the given queue view.</summary>
    public static bool Matches(GuestInboxView view, GuestInboxEntry entry, string myEmailLc, long nowMs)
    {
        // Only the assignee is lower-cased here, so myEmailLc must arrive lower-cased or Mine
        // never matches.
        var assignee = entry.Assignee.ToLowerInvariant();
        var snoozed = IsSnoozedNow(entry, nowMs);
        // Status values compare case-sensitively; "Open" is not open.
        var open = entry.Status == "open";
        // Views overlap. Mine and Unassigned are subsets of Open, Snoozed ignores status, and
        // Tickets ignores status and snooze. One entry can therefore appear in several views.
        return view switch
        {
            GuestInboxView.Mine => open && !snoozed && myEmailLc.Length > 0 && assignee == myEmailLc,
            GuestInboxView.Unassigned => open && !snoozed && assignee.Length == 0,
            GuestInboxView.Open => open && !snoozed,
            GuestInboxView.Bot => entry.Status == "bot",
            GuestInboxView.Pending => entry.Status == "pending",
            GuestInboxView.Snoozed => snoozed,
            GuestInboxView.Tickets => entry.Ticket is not null,
            GuestInboxView.Resolved => entry.Status == "resolved",
            _ => false,
        };
    }

    /// <summary>Filter + order entries for a view, newest <see cref="GuestInboxEntry.LastActivityAt"/> (else <see cref="GuestInboxEntry.CreatedAt"/>) first; ISO strings sort lexicographically.</summary>
    public static IReadOnlyList<GuestInboxEntry> Filter(
        GuestInboxView view,
        IEnumerable<GuestInboxEntry> entries,
        string myEmailLc,
        long nowMs)
        => Filter(view, entries, myEmailLc, nowMs, "", "", null);

    /// <summary>Full inbox filter: a queue view, a search query and a ticket-category filter.</summary>
    /// <remarks>Search and category matching go through <c>GuestTicketLogic.MatchesSearch</c> / <c>MatchesCategory</c>.</remarks>
    public static IReadOnlyList<GuestInboxEntry> Filter(
        GuestInboxView view,
        IEnumerable<GuestInboxEntry> entries,
        string myEmailLc,
        long nowMs,
        string query,
        string ticketCategory,
        IReadOnlySet<string>? knownCategoryIds = null)
        => entries
            .Where(e => Matches(view, e, myEmailLc, nowMs)
                && GuestTicketLogic.MatchesSearch(e, query)
                && GuestTicketLogic.MatchesCategory(e, ticketCategory, knownCategoryIds))
            .OrderByDescending(e => e.LastActivityAt.Length > 0 ? e.LastActivityAt : e.CreatedAt, StringComparer.Ordinal)
            .ToList();

    /// <summary>Per-view counts (total and with unread messages) for a set of entries.</summary>
    public static IReadOnlyDictionary<GuestInboxView, Count> Counts(
        IReadOnlyCollection<GuestInboxEntry> entries,
        string myEmailLc,
        long nowMs)
        => GuestInboxViews.All.ToDictionary(v => v, v =>
        {
            // Each view is counted on its own, so per-view totals can add up to more than the
            // number of entries.
            var inView = entries.Where(e => Matches(v, e, myEmailLc, nowMs)).ToList();
            return new Count(inView.Count, inView.Count(e => e.UnreadByOperator > 0));
        });

    /// <summary>Conversations-sidenav badge: number of chats with unread messages in the operator's personal queue (assigned to me or unassigned).</summary>
    public static int Badge(
        IEnumerable<GuestInboxEntry> entries,
        string myEmailLc,
        long nowMs)
        => entries.Count(e => e.UnreadByOperator > 0
            && (Matches(GuestInboxView.Mine, e, myEmailLc, nowMs) || Matches(GuestInboxView.Unassigned, e, myEmailLc, nowMs)));

    /// <summary>Badge label: count, capped at "99+".</summary>
    public static string BadgeLabel(int n)
        => n > 99 ? "99+" : n.ToString(CultureInfo.InvariantCulture);

    /// <summary>Inbox/header display name: visitor name → phone → email → channel label.</summary>
    public static string GuestTitle(GuestVisitor v, Func<string, string> channelLabel)
    {
        // The order sets priority: name, then phone, then email. Values that are blank or only
        // whitespace are skipped.
        foreach (var candidate in new[] { v.Name, v.Phone, v.Email })
        {
            var t = candidate.Trim();
            if (t.Length > 0) return t;
        }
        // This is reached only when all three are blank.
        return channelLabel(v.Channel);
    }

    /// <summary>Merges a (possibly just-refreshed) visitor profile over a stored one, field-wise with the fresh value winning when non-blank — so a focused chat's header never flips to weaker data when a reloaded profile arrives missing a field.</summary>
    public static GuestVisitor? MergeVisitor(GuestVisitor? primary, GuestVisitor? fallback)
    {
        // Whitespace counts as blank for the primary value. The fallback value is taken as-is,
        // even when it is blank too.
        static string Or(string? a, string b) => string.IsNullOrWhiteSpace(a) ? b : a!;
        if (primary is null) return fallback;
        if (fallback is null) return primary;
        // Fields not listed here always come from primary.
        return primary with
        {
            VisitorId = Or(primary.VisitorId, fallback.VisitorId),
            Name = Or(primary.Name, fallback.Name),
            Phone = Or(primary.Phone, fallback.Phone),
            Email = Or(primary.Email, fallback.Email),
            Lang = Or(primary.Lang, fallback.Lang),
            Channel = Or(primary.Channel, fallback.Channel),
        };
    }

    /// <summary>Canned-reply suggestions for a `/`-prefixed draft (single-line, no spaces in the query): prefix matches on shortcut first, then contains on shortcut or, for queries ≥ 3 chars, on body. Empty unless the draft is `/`-led.</summary>
    public static IReadOnlyList<GuestCannedResponse> CannedSuggestions(
        string draft,
        IReadOnlyList<GuestCannedResponse> canned,
        int limit = 6)
    {
        // The '/' must be the very first character; leading whitespace is not trimmed. Any newline
        // turns suggestions off.
        if (!draft.StartsWith('/') || draft.Contains('\n')) return Array.Empty<GuestCannedResponse>();
        // A bare "/" gives an empty query. Every shortcut starts with "", so the first `limit`
        // responses are returned in list order.
        var q = draft[1..].Trim().ToLowerInvariant();
        // Trailing spaces are trimmed away above, so "/hi " still suggests. A space inside the
        // query ends the lookup.
        if (q.Contains(' ')) return Array.Empty<GuestCannedResponse>();
        var starts = canned.Where(c => c.Shortcut.ToLowerInvariant().StartsWith(q, StringComparison.Ordinal)).ToList();
        // Prefix matches are excluded so they aren't listed twice. Body text is searched only for
        // queries of 3+ characters, to avoid matching almost every body on one or two letters.
        var after = canned.Where(c => !starts.Contains(c) &&
            (c.Shortcut.ToLowerInvariant().Contains(q, StringComparison.Ordinal)
             || (q.Length >= 3 && c.Text.ToLowerInvariant().Contains(q, StringComparison.Ordinal))));
        // Prefix matches always come before contains matches. A limit of 0 or less yields an empty
        // list.
        return starts.Concat(after).Take(limit).ToList();
    }

    /// <summary>Snooze deadline for a preset, with the calendar presets computed in <paramref name="zone"/>.</summary>
    public static DateTimeOffset SnoozeUntil(SnoozePreset preset, DateTimeOffset now, TimeZoneInfo zone)
    {
        // Only the calendar presets use the local date. Hour and FourHours add elapsed time, so a
        // DST switch doesn't change their length.
        var local = TimeZoneInfo.ConvertTime(now, zone);
        return preset switch
        {
            SnoozePreset.Hour => TimeZoneInfo.ConvertTime(now.AddHours(1), zone),
            SnoozePreset.FourHours => TimeZoneInfo.ConvertTime(now.AddHours(4), zone),
            SnoozePreset.Tomorrow => AtNine(local.Date.AddDays(1), zone),
            _ => AtNine(local.Date.AddDays(DaysToNextMonday(local.DayOfWeek)), zone),
        };
    }

    /// <summary>UTC ISO deadline for a preset.</summary>
    public static string SnoozeUntilIso(SnoozePreset preset, long nowMs, TimeZoneInfo zone)
        => IsoUtc(SnoozeUntil(preset, DateTimeOffset.FromUnixTimeMilliseconds(nowMs), zone));

    /// <summary>UTC ISO round-trip: seconds precision when millis are zero.</summary>
    public static string IsoUtc(DateTimeOffset t)
    {
        var u = t.ToUniversalTime();
        // Examples: 09:00:00.000 UTC gives "…T09:00:00Z", and 09:00:00.250 gives
        // "…T09:00:00.250Z".
        return u.ToString(u.Millisecond == 0 ? "yyyy-MM-dd'T'HH:mm:ss'Z'" : "yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
    }

    /// <summary>Days forward to the next Monday (a full week out when today is Monday).</summary>
    private static int DaysToNextMonday(DayOfWeek day)
    {
        // Saturday: (1 − 6 + 7) % 7 = 2. Sunday: 1. Monday: 0, which becomes 7 below.
        var d = ((int)DayOfWeek.Monday - (int)day + 7) % 7;
        return d == 0 ? 7 : d;
    }

    /// <summary>09:00 in the zone; a spring-forward 09:00 that never happens rolls to 10:00.</summary>
    private static DateTimeOffset AtNine(DateTime date, TimeZoneInfo zone)
    {
        // Kind is Unspecified, so IsInvalidTime and GetUtcOffset read this as wall-clock time in
        // `zone`.
        var local = new DateTime(date.Year, date.Month, date.Day, 9, 0, 0);
        while (zone.IsInvalidTime(local)) local = local.AddHours(1);
        // The offset is taken for the possibly shifted local time, so the instant matches the wall
        // clock shown.
        return new DateTimeOffset(local, zone.GetUtcOffset(local));
    }

    // -- media --------------------------------------------------------------

    /// <summary>Attachment public URL from the media base + object key; empty when either part is missing.</summary>
    public static string MediaUrl(string mediaBaseUrl, string key)
    {
        // Returns empty rather than a half URL.
        if (mediaBaseUrl.Length == 0 || key.Length == 0) return "";
        return $"{mediaBaseUrl.TrimEnd('/')}/{key.TrimStart('/')}";
    }

    // -- own presence -------------------------------------------------------

    /// <summary>The status the operator's own online/offline switch sends.</summary>
    public static string SelfOverride(bool online) => online ? "online" : "offline";

    /// <summary>The status shown at once, before the server answers.</summary>
    public static string SelfOverrideToUse(bool online) => SelfOverride(online);

    // -- assignee candidates ------------------------------------------------

    /// <summary>Chat assignment candidates: self first (assigns to me), then routing operators, then status-row operators, then anyone assigned on loaded chats. Only distinct e-mail-like values are kept.</summary>
    public static IReadOnlyList<string> AssignCandidates(
        string myEmailLc,
        IEnumerable<string> routingOperators,
        IEnumerable<OperatorStatusRow> statuses,
        IEnumerable<GuestInboxEntry> entries)
    {
        var all = new List<string>();
        static void Add(string raw, ref List<string> acc)
        {
            var e = raw.Trim().ToLowerInvariant();
            // Values are lower-cased before the duplicate check, so "A@x" and "a@x" collapse into
            // one entry. Values without '@' are dropped.
            if (e.Contains('@') && !acc.Contains(e)) acc.Add(e);
        }
        // Self goes first with no trim, lower-casing or '@' check, so the caller must pass it
        // already normalized. Later copies of it are skipped as duplicates.
        if (myEmailLc.Length > 0) all.Add(myEmailLc);
        foreach (var e in routingOperators) Add(e, ref all);
        foreach (var s in statuses) Add(s.Email, ref all);
        foreach (var ch in entries) Add(ch.Assignee, ref all);
        return all;
    }

    // -- pending reconciliation ---------------------------------------------

    /// <summary>Drops optimistic pending writes that already echoed into the thread (type + trimmed content, 5s clock slack) or outlived the TTL.</summary>
    public static IReadOnlyList<PendingMessage> ReconcilePending(
        IEnumerable<PendingMessage> pending,
        IReadOnlyList<GuestMessage> messages,
        long nowMs,
        long ttlMs = 30_000L)
        => pending.Where(p => nowMs - p.SentAtMs <= ttlMs &&
                              !messages.Any(m => m.Type == p.Message.Type
                                                 && m.Content.Trim() == p.Message.Content.Trim()
                                                 && (p.Message.Attachment is null || m.Attachment is not null)
                                                 && (ParseIsoMs(m.At) ?? 0L) >= p.SentAtMs - 5000L)).ToList();

    // -- activity text ------------------------------------------------------

    /// <summary>Renders an activity marker body with operator-locale words (assigned me / assigned X / unassigned / view names / SLA / mentions / rejected attachments; raws fall back unchanged).</summary>
    public static string ActivityText(string content, string myEmailLc, GuestChatText s)
    {
        // Trimmed first, so markers with surrounding whitespace still match. Unmatched markers are
        // returned in this trimmed form.
        var c = content.Trim();
        if (c == "unassign") return s.Unassigned;
        if (c.StartsWith("assign:", StringComparison.Ordinal))
        {
            var to = c["assign:".Length..].Trim();
            // "assign:" followed by nothing reads the same as "unassign".
            if (to.Length == 0) return s.Unassigned;
            // Only the comparison is lower-cased; the target is shown in its original case.
            return myEmailLc.Length > 0 && to.ToLowerInvariant() == myEmailLc ? s.AssignedToMe : s.AssignedTo + " " + to;
        }
        if (c.StartsWith("status:", StringComparison.Ordinal))
        {
            // The value after the prefix is not trimmed, so "status: open" falls through to the
            // raw marker.
            return c["status:".Length..] switch
            {
                "open" => s.View(GuestInboxView.Open),
                "bot" => s.View(GuestInboxView.Bot),
                "pending" => s.View(GuestInboxView.Pending),
                "resolved" => s.View(GuestInboxView.Resolved),
                _ => c,
            };
        }
        if (c == "sla:first-response") return s.ActivitySlaFirstResponse;
        if (c == "sla:resolution") return s.ActivitySlaResolution;
        if (c.StartsWith("mention:", StringComparison.Ordinal))
        {
            // Format is "mention:<note>><targets>". Example: "mention:see this>a@x, b@x" gives "@
            // <word>: see this → a@x, b@x".
            var body = c["mention:".Length..];
            var gt = body.IndexOf('>');
            var targets = gt < 0 ? [] : body[(gt + 1)..].Split(',').Select(t => t.Trim()).Where(t => t.Length > 0).ToList();
            // With no '>' or no non-blank targets, the raw marker is shown. This also keeps `gt`
            // non-negative for the slice below.
            if (targets.Count == 0) return c;
            var note = body[..gt].Trim();
            return "@ " + s.ActivityMention + ": " + (note.Length > 0 ? note + " → " : "") + string.Join(", ", targets);
        }
        if (c.StartsWith("attachment:rejected:", StringComparison.Ordinal))
            return c.EndsWith("too_big", StringComparison.Ordinal) ? s.AttachTooLarge : s.AttachUnsupportedType;
        return c;
    }

    /// <summary>Preview-row text prefix: "Note:"/"Bot:" when the row's latest message isn't an ordinary chat message.</summary>
    public static string PreviewPrefix(GuestInboxEntry e, string noteBadge, string botBadge)
        => e.LastMessageType switch
        {
            "note" => noteBadge + ": ",
            "bot" => botBadge + ": ",
            _ => "",
        };

    /// <summary>Inbox row preview text with the type prefix.</summary>
    public static string Preview(GuestInboxEntry e, string myEmailLc, GuestChatText s, string noteBadge, string botBadge)
        => PreviewPrefix(e, noteBadge, botBadge) + (e.LastMessageType is "activity" or "" ? ActivityText(e.LastMessage, myEmailLc, s) : e.LastMessage);

    /// <summary>Key of the first loaded inbox snapshot that holds the chat; null when the chat is in none of them.</summary>
    public static string? LocationOf(
        string conversationId,
        IEnumerable<KeyValuePair<string, IReadOnlyCollection<GuestInboxEntry>>> inboxes)
        => inboxes.FirstOrDefault(kv => kv.Value.Any(e => e.ConversationId == conversationId)).Key;

    /// <summary>Compact inbox-row stamp: time today, the localized "yesterday" word (passed by the caller) yesterday, else DD.MM.</summary>
    public static string ShortTime(string iso, long nowMs, TimeZoneInfo zone, string yesterday)
    {
        // An unparsable or empty stamp renders as nothing.
        if (ParseIsoMs(iso) is not { } ms) return "";
        var local = TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(ms), zone);
        // "Today" and "yesterday" follow midnight in `zone`, not UTC.
        var today = TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(nowMs), zone).Date;
        if (local.Date == today) return local.ToString("HH:mm", CultureInfo.InvariantCulture);
        if (local.Date == today.AddDays(-1)) return yesterday;
        // No year is shown, and future dates beyond today fall through to this form as well.
        return local.ToString("dd.MM", CultureInfo.InvariantCulture);
    }

    /// <summary>Full message stamp: DD.MM HH:MM; the raw input when the ISO doesn't parse.</summary>
    public static string FullTime(string iso, TimeZoneInfo zone)
        => ParseIsoMs(iso) is { } ms
            ? TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(ms), zone).ToString("dd.MM HH:mm", CultureInfo.InvariantCulture)
            : iso;
}
