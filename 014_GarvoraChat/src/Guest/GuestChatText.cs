using System;
using System.Collections.Generic;

namespace Garvora.Chat.Guest
{
    /// <summary>The location a guest chat belongs to.</summary>
    public sealed record GuestChatLocation(string Id, string Name, string Domain);

    /// <summary>
    /// The limits the SDK checks before it sends a message or an attachment.
    /// </summary>
    public static class GuestChatLimits
    {
        /// <summary>Characters in one message.</summary>
        public const int ContentMax = 4000;

        /// <summary>Bytes in one attachment.</summary>
        public const int MediaMaxBytes = 4 * 1024 * 1024;

        /// <summary>Longest side a photo is scaled down to before it is uploaded.</summary>
        public const int ImageMaxSide = 1600;

        /// <summary>The types a guest attachment may be.</summary>
        public static readonly IReadOnlySet<string> MediaMime = new HashSet<string>(StringComparer.Ordinal)
        {
            "image/jpeg", "image/png", "image/webp", "image/gif", "application/pdf",
        };
    }

    /// <summary>Author-replaceable copy, with English baked in for keys that may be missing.</summary>
    public sealed class GuestChatText
    {
        /// <summary>
        /// Every label goes through this lookup, and it decides what a missing key does. Only
        /// members routed through Or catch KeyNotFoundException and fall back to English.
        /// </summary>
        private Func<string, string> get;
        public GuestChatText(Func<string, string> get) { this.get = get; }
        /// <summary>
        /// Raw lookup with no English fallback, unlike Or.
        /// </summary>
        public string this[string key] { get => get(key); }

        /// <summary>
        /// Unlike the ticket labels, these go straight to get with no English fallback.
        /// </summary>
        public string Unassigned { get => get("Unassigned"); }
        public string AssignedToMe { get => get("AssignedToMe"); }
        public string AssignedTo { get => get("AssignedTo"); }

        /// <summary>
        /// These are raw lookups too, so a missing key behaves however get does.
        /// </summary>
        public string ActivitySlaFirstResponse { get => get("ActivitySlaFirstResponse"); }
        public string ActivitySlaResolution { get => get("ActivitySlaResolution"); }

        public string ActivityMention { get => get("ActivityMention"); }

        /// <summary>
        /// Notice also maps file_too_large to this label, and unsupported_mime to the next, in both
        /// the underscore and the spaced spellings.
        /// </summary>
        public string AttachTooLarge { get => get("AttachTooLarge"); }
        public string AttachUnsupportedType { get => get("AttachUnsupportedType"); }

        /// <summary>
        /// Only Tickets falls back to English; the other views rely on get. Any value not listed,
        /// including an undefined enum value, reads as Resolved.
        /// </summary>
        public string View(GuestInboxView v) => v switch
        {
            GuestInboxView.Mine => get("ViewMine"),
            GuestInboxView.Unassigned => get("ViewUnassigned"),
            GuestInboxView.Open => get("ViewOpen"),
            GuestInboxView.Bot => get("ViewBot"),
            GuestInboxView.Pending => get("ViewPending"),
            GuestInboxView.Snoozed => get("ViewSnoozed"),
            GuestInboxView.Tickets => Or("ViewTickets", "Tickets"),
            _ => get("ViewResolved"),
        };

        /// <summary>
        /// For a copy key an author-owned page may not have yet. Falls back to the English text when the
        /// key is missing, empty or comes back unchanged.
        /// </summary>
        public string Or(string key, string en)
        {
            // Only KeyNotFoundException is caught; any other exception from get still propagates.
            try
            {
                var v = get(key);
                // A lookup that echoes the key counts as missing. For example, TicketBlockTitle
                // returning "TicketBlockTitle" yields "Ticket".
                return string.IsNullOrEmpty(v) || v == key ? en : v;
            }
            catch (KeyNotFoundException) { return en; }
        }

        /// <summary>Shown in place of the conversation view on the Tickets tab.</summary>
        public string TicketBlockTitle { get => Or("TicketBlockTitle", "Ticket"); }
        public string TicketCategoryLabel { get => Or("TicketCategoryLabel", "Category"); }
        public string TicketRefLabel { get => Or("TicketRefLabel", "Related to"); }
        public string TicketStatusLabel { get => Or("TicketStatusLabel", "Status"); }

        /// <summary>
        /// The label for a ticket's conversation status.
        /// </summary>
        public string TicketStatus(string status) => status switch
        {
            "pending" => get("ViewPending"),
            "resolved" => get("ViewResolved"),
            "bot" => get("ViewBot"),
            _ => Or("TicketStateInProgress", "In progress"),
        };
        public string TicketCategoryOther { get => Or("TicketCategoryOther", "Other"); }
        public string TicketCategoryNone { get => Or("TicketCategoryNone", "No category"); }
        public string TicketEmailVerified { get => Or("TicketEmailVerified", "The guest confirmed this email address"); }
        public string TicketRefNone { get => Or("TicketRefNone", "Not linked"); }
        public string TicketRefVerified { get => Or("TicketRefVerified", "Verified: belongs to the guest's confirmed email"); }
        public string TicketRefUnverified
        { get => Or("TicketRefUnverified", "Not verified: entered by the guest — the item may not exist"); }
        public string EmptyTickets { get => Or("EmptyTickets", "No tickets yet"); }

        /// <summary>
        /// The state code goes through TicketState before it is inserted, so an unknown or null
        /// state reads as Closed. A custom text without {state} drops it. The match is ordinal and
        /// case-sensitive.
        /// </summary>
        public string TicketGuestSees(string state) =>
            Or("TicketGuestSees", "Guest sees: {state}").Replace("{state}", TicketState(state), StringComparison.Ordinal);

        /// <summary>
        /// The date goes in exactly as passed; no formatting happens here.
        /// </summary>
        public string TicketReopenUntil(string date) =>
            Or("TicketReopenUntil", "The guest can reopen it until {date}").Replace("{date}", date, StringComparison.Ordinal);

        /// <summary>
        /// The state a guest sees.
        /// </summary>
        public string TicketState(string state) => state switch
        {
            "received" => Or("TicketStateReceived", "Received"),
            "in-progress" => Or("TicketStateInProgress", "In progress"),
            "waiting" => Or("TicketStateWaiting", "Waiting for your reply"),
            "resolved" => Or("TicketStateResolved", "Resolved"),
            _ => Or("TicketStateClosed", "Closed"),
        };

        /// <summary>
        /// Any kind not listed, including null or empty, reads as Something else.
        /// </summary>
        public string TicketRefKind(string kind) => kind switch
        {
            "order" => Or("TicketRefOrder", "Order"),
            "reservation" => Or("TicketRefReservation", "Table booking"),
            "appointment" => Or("TicketRefAppointment", "Appointment"),
            "room" => Or("TicketRefRoom", "Room"),
            "product" => Or("TicketRefProduct", "Product"),
            _ => Or("TicketRefOther", "Something else"),
        };

        /// <summary>
        /// Any other source, including an unknown or null value, reads as submitted from the site
        /// widget.
        /// </summary>
        public string TicketSource(string source) => source switch
        {
            "operator" => Or("TicketSourceOperator", "Created by staff"),
            "storefront" => Or("TicketSourceStorefront", "Submitted from the storefront"),
            "email-link" => Or("TicketSourceEmailLink", "Submitted from an email link"),
            _ => Or("TicketSourceWidget", "Submitted from the site widget"),
        };

        /// <summary>
        /// One sentence per error code a person can act on, and a safe default for the rest.
        /// </summary>
        public string TicketError(string code, string fieldLabel = "") => code switch
        {
            "subject_required" => Or("TicketErrSubjectRequired", "Enter the subject."),
            "field_required" => Or("TicketErrFieldRequired", "Fill in “{field}”.").Replace(
                "{field}", fieldLabel, StringComparison.Ordinal),
            "bad_field" => Or("TicketErrBadField", "Choose a value from the list for “{field}”.").Replace(
                "{field}", fieldLabel, StringComparison.Ordinal),
            "bad_ref" => Or("TicketErrBadRef", "Enter the number, or choose “Not linked”."),
            "bad_category" => Or("TicketErrBadCategory", "This category no longer exists. Choose another one."),
            "support_disabled" => Or("TicketErrDisabled",
                "Tickets are turned off for this location. Turn them on in the chat settings."),
            _ => Or("TicketSaveError", "Could not save the ticket. Try again."),
        };

        /// <summary>
        /// Where a conversation came from. An unknown channel reads as the site widget.
        /// </summary>
        public string Channel(string c) => c switch
        {
            "whatsapp" => get("ChannelWhatsapp"),
            "telegram" => get("ChannelTelegram"),
            "email" => get("ChannelEmail"),
            "facebook" => get("ChannelFacebook"),
            "instagram" => get("ChannelInstagram"),
            "api" => get("ChannelApi"),
            "vk" => get("ChannelVk"),
            "max" => get("ChannelMax"),
            _ => get("ChannelWidget"),
        };

        /// <summary>The notice for an error code; unknown codes get a generic one.</summary>
        public string Notice(string code) => code switch
        {
            "conversation_not_found" => get("NotFound"),
            "file_too_large" or "file too large" => get("AttachTooLarge"),
            "unsupported_mime" or "unsupported mime" => get("AttachUnsupportedType"),
            "send_failed" => get("SendError"),
            _ => get("ThreadActionError"),
        };

        /// <summary>Header for a notification, by event.</summary>
        public string NotifyTitle(string ev) => ev switch
        {
            "guest.assigned" => get("NotifyAssigned"),
            "guest.mention" => get("NotifyMention"),
            "guest.followed" => get("NotifyFollowed"),
            "ticket.new" => Or("NotifyTicketNew", "New ticket"),
            "ticket.reply" => Or("NotifyTicketReply", "Guest replied in a ticket"),
            _ => get("NotifyWaiting"),
        };
    }
}
