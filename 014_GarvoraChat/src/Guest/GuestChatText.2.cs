/*
 * Turns text keys and server codes into display strings by passing them to a host-supplied
 * function. The indexer and named properties pass keys through as-is, while the switch methods
 * first map an inbox view, channel name, notice code or event name to a key, with a fallback key
 * for any value not listed.
 */
namespace Garvora.Chat.Guest;

using System;

/// <summary>Host-provided resolver (dotted key -> text).</summary>
public sealed class GuestChatText
{
    /// <summary>
    /// Lookup function kept as given; every member calls it on each access, with no caching.
    /// </summary>
    private readonly Func<string, string> get;

    public GuestChatText(Func<string, string> get)
    {
        this.get = get;
    }

    public string this[string key] => this.get(key);

    public string Unassigned => this.get("Unassigned");
    public string AssignedToMe => this.get("AssignedToMe");
    public string AssignedTo => this.get("AssignedTo");
    public string ActivitySlaFirstResponse => this.get("ActivitySlaFirstResponse");
    public string ActivitySlaResolution => this.get("ActivitySlaResolution");
    public string ActivityMention => this.get("ActivityMention");
    public string AttachTooLarge => this.get("AttachTooLarge");
    public string AttachUnsupportedType => this.get("AttachUnsupportedType");

    /// <summary>
    /// Any view not listed, including Resolved, falls through to the "ViewResolved" key.
    /// </summary>
    public string View(GuestInboxView v) => v switch
    {
        GuestInboxView.Mine => this.get("ViewMine"),
        GuestInboxView.Unassigned => this.get("ViewUnassigned"),
        GuestInboxView.Open => this.get("ViewOpen"),
        GuestInboxView.Bot => this.get("ViewBot"),
        GuestInboxView.Pending => this.get("ViewPending"),
        GuestInboxView.Snoozed => this.get("ViewSnoozed"),
        _ => this.get("ViewResolved"),
    };

    /// <summary>
    /// Matching is exact and case-sensitive, so an unlisted channel such as "sms" or "WhatsApp"
    /// gets the widget label.
    /// </summary>
    public string Channel(string c) => c switch
    {
        "whatsapp" => this.get("ChannelWhatsapp"),
        "telegram" => this.get("ChannelTelegram"),
        "email" => this.get("ChannelEmail"),
        "facebook" => this.get("ChannelFacebook"),
        "instagram" => this.get("ChannelInstagram"),
        "api" => this.get("ChannelApi"),
        "vk" => this.get("ChannelVk"),
        "max" => this.get("ChannelMax"),
        _ => this.get("ChannelWidget"),
    };

    /// <summary>
    /// Underscore and spaced spellings of a code share one key; any unrecognised code shows the
    /// generic action-error text.
    /// </summary>
    public string Notice(string code) => code switch
    {
        "conversation_not_found" => this.get("NotFound"),
        "file_too_large" or "file too large" => this.get("AttachTooLarge"),
        "unsupported_mime" or "unsupported mime" => this.get("AttachUnsupportedType"),
        "send_failed" => this.get("SendError"),
        _ => this.get("ThreadActionError"),
    };

    /// <summary>
    /// Any event name other than the three listed gets the waiting title.
    /// </summary>
    public string NotifyTitle(string ev) => ev switch
    {
        "guest.assigned" => this.get("NotifyAssigned"),
        "guest.mention" => this.get("NotifyMention"),
        "guest.followed" => this.get("NotifyFollowed"),
        _ => this.get("NotifyWaiting"),
    };
}
