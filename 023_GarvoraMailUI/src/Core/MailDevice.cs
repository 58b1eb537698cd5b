using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvora.Mail.UI.Core;

/// <summary>Notification copy from the host's strings, kept out of the model for reuse/tests.
/// <see cref="NewEmailIn"/> composes "เมล/อีเมลใหม่ใน &lt;box&gt;" once per language.</summary>
public sealed record MailPushTexts(string NewEmail, System.Func<string, string> NewEmailIn);

/// <summary>
/// One environment-neutral notification, independent of whether it came from the SSE stream or a
/// push. <see cref="Body"/> is null when the preview should be hidden so platform appliers render
/// title-only. <see cref="LaunchData"/> is the activation payload replayed on tap/click to open the
/// exact message.
/// </summary>
public sealed record MailToast(string Title, string? Body, string CollapseKey, IReadOnlyDictionary<string, string> LaunchData);

/// <summary>
/// Pure shaping of the mail wake payload — no platform UI, no network. The wake is content-free
/// (labels only) and opaque to everything between Admin and device: it carries the three ids plus
/// display labels, and never message bodies, decrypted content, or cryptographic keys.
/// </summary>
public static class MailPushModel {
    /// <summary>The payload type the server's push wake (and SSE) uses.</summary>
    public const string Type = "mail";
    /// <summary>The SSE event name carrying an arrival (paths preserved).</summary>
    public const string EventType = "mail.new";

    /// <summary>True when a notification payload is a mail arrival, whatever its spelling (push
    /// lowercases <c>type</c>; SSE gives the dotted name).</summary>
    public static bool IsMail(IReadOnlyDictionary<string, string> data) {
        // TargetOf forwards a possibly null activation, so this guard is what turns null into "not
        // mail".
        if (data is null) return false;
        string type = data.GetValueOrDefault("type") ?? "";
        string dotted = data.GetValueOrDefault("t") ?? "";
        return type == Type || type == EventType || dotted == EventType;
    }

    /// <summary>Parse a notification payload into an arrival; null when it isn't one or an id is
    /// missing (ids alone are enough to navigate). An opaque mailbox (<c>preview=hidden</c>) keeps
    /// the ids but drops sender and subject, so the notification and deep link reveal nothing about
    /// the message.</summary>
    public static MailPushEvent? Parse(IReadOnlyDictionary<string, string> data) {
        if (!IsMail(data)) return null;
        string mailboxId = (data.GetValueOrDefault("mailboxId") ?? "").Trim();
        string messageId = (data.GetValueOrDefault("messageId") ?? "").Trim();
        // Whitespace-only ids count as missing, since both were trimmed above.
        if (mailboxId.Length == 0 || messageId.Length == 0) return null;
        // A missing preview key counts as not hidden. Only "hidden" in any letter case blanks
        // sender and subject.
        bool hidden = string.Equals(data.GetValueOrDefault("preview"), "hidden", System.StringComparison.OrdinalIgnoreCase);
        return new MailPushEvent((data.GetValueOrDefault("eventId") ?? "").Trim(),
            (data.GetValueOrDefault("ownerId") ?? "").Trim(),
            mailboxId, messageId,
            (data.GetValueOrDefault("mailboxName") ?? "").Trim(),
            hidden ? "" : (data.GetValueOrDefault("fromName") ?? "").Trim(),
            hidden ? "" : (data.GetValueOrDefault("subject") ?? "").Trim(),
            hidden);
    }

    /// <summary>Collapse key: one live notification per (mailbox, message) / notification slot — re-deliveries refresh rather than spam.</summary>
    public static string CollapseKey(MailPushEvent e) => "mail:" + e.MailboxId + ":" + e.MessageId;

    /// <summary>The notification shown for an arrival. <see cref="MailPushTexts.NewEmailIn"/>
    /// supplies the "new email in &lt;box&gt;" heading when the relayed mailbox name is known. With a
    /// sender the title is the sender and the body the subject (or the heading); without one the
    /// title is the heading and the body the subject. Hidden preview (<c>preview=hidden</c>), a
    /// disabled preview, or no sender and subject give the heading alone with a null body.</summary>
    public static MailToast Toast(MailPushEvent e, MailPushTexts texts, bool showPreview = true) {
        string heading = e.MailboxName.Length > 0 ? texts.NewEmailIn(e.MailboxName) : texts.NewEmail;
        // Hidden or disabled preview is tested first, so sender and subject never reach the toast
        // in those cases. A sender with no subject gives title = sender and body = heading; a
        // subject with no sender gives title = heading and body = subject.
        var (title, body) = e.Hidden || !showPreview || (e.FromName.Length == 0 && e.Subject.Length == 0) ? (heading, (string?)null)
            : e.FromName.Length > 0 ? (e.FromName, e.Subject.Length > 0 ? e.Subject : heading)
            : (heading, e.Subject);
        return new MailToast(title, body, CollapseKey(e), LaunchData(e));
    }

    /// <summary>The activation payload that makes a toast or push taken on any platform open the
    /// exact message later, cold if needed. Content-free like the wake itself. The owner travels
    /// along: a non-owner token still opens its own mailbox, and a token held by a different
    /// owner's session must not be pointed at this owner's mail.</summary>
    public static IReadOnlyDictionary<string, string> LaunchData(MailPushEvent e) {
        // Keys are ordinal so lookups match the exact lowercase names that Parse reads back.
        var d = new Dictionary<string, string>(System.StringComparer.Ordinal) {
            ["type"] = Type,
            ["mailboxId"] = e.MailboxId,
            ["messageId"] = e.MessageId
        };
        // The owner is written only when known. A target parsed back from this payload then has an
        // empty OwnerId, which BelongsTo lets through.
        if (e.OwnerId.Length > 0) d["ownerId"] = e.OwnerId;
        if (e.EventId.Length > 0) d["eventId"] = e.EventId;
        return d;
    }

    /// <summary>The message a platform activation payload points at (null when it isn't mail).</summary>
    public static MailPushTarget? TargetOf(IReadOnlyDictionary<string, string>? activation) => Parse(activation!)?.Target;

    /// <summary>Whether a pointer's owner may be opened by <paramref name="currentOwnerId"/> — the
    /// same rule everywhere a tap/activation/deep-link/admit redirect is acted on. A pointer
    /// without an owner field (plain admit links, SSE) passes; a mismatched one is refused.</summary>
    public static bool BelongsTo(MailPushTarget target, string currentOwnerId) =>
        target.OwnerId.Length == 0 || string.IsNullOrEmpty(currentOwnerId) ||
        string.Equals(target.OwnerId, currentOwnerId, System.StringComparison.Ordinal);
}

/// <summary>
/// The device notification's default, client-side because it is a per-device affordance
/// (<c>UserDevice.MailNotify</c> = null → this rule): a desktop client installed under the
/// organization's dmg claims the mail notification and the phone stays silent — otherwise the
/// same arrival would ring twice. On iOS the value is consulted only while the bridge is
/// confirmed installed as the dmg one. No platform/config types here, so it is testable.
/// </summary>
public static class MailDeviceNotify {
    /// <summary>True ⇒ the device channel is on by default.</summary>
    public static bool Default(bool isTeam, bool businessInstalled) => !isTeam || !businessInstalled;
}

/// <summary>
/// Deep links into the Admin web's mail section, for the web-only affordances the app can't
/// host. Pure — no platform UI type.
/// </summary>
public static class MailWebLink {
    /// <summary>
    /// The Admin web mail URL: <c>&lt;base&gt;/&lt;lang&gt;/mail/</c> plus a query. Section
    /// <c>"unrouted"</c> / <c>"shared"</c> selects that box, <c>"settings"</c> adds nothing; otherwise
    /// a mailboxId selects the box and a messageId opens that message there. Null when no base is
    /// configured; the language falls back to <c>en</c>.
    /// </summary>
    public static string? Url(string? adminWebBase, string? lang, string? mailboxId, string? messageId, string? section) {
        // Trailing slashes are trimmed so the joined path has exactly one slash before the
        // language.
        string root = (adminWebBase ?? "").Trim().TrimEnd('/');
        if (root.Length == 0) return null;
        string language = string.IsNullOrWhiteSpace(lang) ? "en" : lang.Trim();
        // A named section wins over any ids, and "settings" drops them entirely. A messageId
        // without a mailboxId is ignored. For mailbox "a b" and message "m" the query is
        // "?mailbox=a%20b&message=m".
        string query = section switch {
            "unrouted" => "?box=unrouted",
            "shared" => "?box=shared",
            "settings" => "",
            _ when !string.IsNullOrEmpty(mailboxId) => "?mailbox=" + System.Uri.EscapeDataString(mailboxId)
                + (string.IsNullOrEmpty(messageId) ? "" : "&message=" + System.Uri.EscapeDataString(messageId)),
            _ => ""
        };
        // The path always ends in "/mail/" before the query, even when the query is empty.
        return $"{root}/{language}/mail/{query}";
    }
}

/// <summary>
/// An ordered, anchor-based set of selected thread ids — the contract the desktop's multi-select
/// list runs on. A single anchor (<c>shift</c>) extends the range from the anchor to the target;
/// the platform modifier (<c>ctrl</c> on Windows) toggles the target and moves the anchor to it.
/// Pure: the caller supplies the visible order, so it is testable without any UI.
/// </summary>
public sealed record MailSelection
{
    /// <summary>The selected ids, in visible order.</summary>
    public IReadOnlyList<string> Ids { get; init; } = System.Array.Empty<string>();

    /// <summary>The row a shift-range extends from.</summary>
    public string? Anchor { get; init; }

    /// <summary>The empty selection.</summary>
    public static readonly MailSelection Empty = new();

    /// <summary>Whether more than one row is selected (the multi-select toolbar's gate).</summary>
    public bool IsMulti => Ids.Count > 1;

    /// <summary>How many rows are selected.</summary>
    public int Count => Ids.Count;

    /// <summary>Whether the row id is part of the selection.</summary>
    public bool Contains(string id) => Ids.Contains(id, StringComparer.Ordinal);

    /// <summary>Exactly one row — the plain click, also the right-click target rule
    /// (right-clicking an unselected row selects just it).</summary>
    public static MailSelection Single(string id) => new() { Ids = [id], Anchor = id };

    /// <summary>The click model. A row not in <paramref name="order"/> leaves the selection as is
    /// (null/hidden threads cannot become the anchor).</summary>
    public MailSelection Click(string id, bool ctrl, bool shift, IReadOnlyList<string> order)
    {
        // An id missing from the visible order returns this same instance unchanged.
        if (!order.Contains(id, StringComparer.Ordinal)) return this;

        // Shift only extends when the anchor is still in the visible order; otherwise the click
        // falls through to the ctrl toggle or a single select.
        if (shift && Anchor is { } anchor && order.Contains(anchor, StringComparer.Ordinal))
        {
            int a = IndexOf(order, anchor), b = IndexOf(order, id);
            // The range spans both ends whichever way it was dragged: an anchor at index 5 and a
            // click at index 2 give rows 2 to 5, four ids.
            var (lo, hi) = a <= b ? (a, b) : (b, a);
            var range = order.Skip(lo).Take(hi - lo + 1);
            // Ctrl+shift adds the range to the current selection, while plain shift replaces it.
            // The anchor stays put either way, so repeated shift-clicks pivot on the same row.
            var set = new HashSet<string>(ctrl ? Ids.Concat(range) : range, StringComparer.Ordinal);
            return new MailSelection { Ids = Ordered(order, set), Anchor = anchor };
        }

        if (ctrl)
        {
            var set = new HashSet<string>(Ids, StringComparer.Ordinal);
            // Toggle: a selected row is removed and an unselected one is added. The anchor moves
            // to the clicked row even when it was removed.
            if (!set.Remove(id)) set.Add(id);
            return new MailSelection { Ids = Ordered(order, set), Anchor = id };
        }

        return Single(id);
    }

    /// <summary>Select every row in the visible order (first row anchored).</summary>
    public static MailSelection All(IReadOnlyList<string> order) =>
        order.Count == 0 ? Empty : new MailSelection { Ids = order.Distinct(StringComparer.Ordinal).ToList(), Anchor = order[0] };

    /// <summary>Drop ids no longer visible (a filtered list). Keeps the anchor when it survives,
    /// else the first surviving id.</summary>
    public MailSelection Prune(IReadOnlyList<string> order)
    {
        var visible = new HashSet<string>(order, StringComparer.Ordinal);
        // Nothing to drop returns the same instance, so an unchanged filter produces no new
        // selection.
        if (Ids.All(visible.Contains) && (Anchor is null || visible.Contains(Anchor))) return this;
        var kept = Ids.Where(visible.Contains).ToList();
        // Survivors keep their existing order. An empty result collapses to Empty rather than a
        // selection with a dangling anchor.
        return kept.Count == 0 ? Empty : new MailSelection { Ids = kept, Anchor = Anchor is not null && visible.Contains(Anchor) ? Anchor : kept[0] };
    }

    private static int IndexOf(IReadOnlyList<string> order, string id)
    {
        // This uses ordinal string equality, like the comparers elsewhere. Click only calls it
        // after checking both ids are in the order, so -1 is not reached from there.
        for (int i = 0; i < order.Count; i++) if (order[i] == id) return i;
        return -1;
    }

    // Keep the visible order instead of click order, so bulk actions and shift-ranges read
    // top-to-bottom regardless of how the set was built.
    private static List<string> Ordered(IReadOnlyList<string> order, HashSet<string> set) =>
        order.Where(set.Contains).Distinct(StringComparer.Ordinal).ToList();
}
