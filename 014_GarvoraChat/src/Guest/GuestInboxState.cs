/*
 * Holds the storefront chat widget's state as an immutable record whose stored properties are set
 * only at initialization, while every computed property below is re-derived on each read.
 * Filtering, per-view counts, the badge and assignee candidates are delegated to GuestInboxLogic,
 * and the active ticket and its guest-facing state to GuestTicketLogic. Each receives the
 * lowercased email and NowMs, so time-dependent results follow the stored clock rather than the
 * system clock.
 */
namespace Garvora.Chat.Guest;

/// <summary>
/// The storefront widget's whole state: the customer's session, the chosen location, the
/// inbox and its tab, the active conversation with its outgoing queue, and the ticket form.
/// Everything derived (visible entries, counts, badge, thread) is read off it.
/// </summary>
public sealed record GuestInboxState
{
    public bool Started { get; init; }
    public string MyEmail { get; init; } = "";
    public IReadOnlyList<GuestChatLocation> Locations { get; init; } = Array.Empty<GuestChatLocation>();
    public string LocationId { get; init; } = "";
    public GuestInboxView View { get; init; } = GuestInboxView.Open;
    public IReadOnlyList<GuestInboxEntry> Entries { get; init; } = Array.Empty<GuestInboxEntry>();
    public bool Loading { get; init; }
    public bool Loaded { get; init; }
    public string MediaBaseUrl { get; init; } = "";
    public bool? ChatEnabled { get; init; }
    public IReadOnlyList<GuestCannedResponse> Canned { get; init; } = Array.Empty<GuestCannedResponse>();
    public IReadOnlyList<GuestChatLabel> Labels { get; init; } = Array.Empty<GuestChatLabel>();
    public IReadOnlyList<string> RoutingOperators { get; init; } = Array.Empty<string>();
    public IReadOnlyList<OperatorStatusRow> Operators { get; init; } = Array.Empty<OperatorStatusRow>();
    public string MyStatus { get; init; } = "";
    public string ActiveId { get; init; } = "";
    public GuestConversation? Conversation { get; init; }
    public bool ConversationLoading { get; init; }
    public IReadOnlyList<PendingMessage> Pending { get; init; } = Array.Empty<PendingMessage>();
    public bool Busy { get; init; }
    public bool Uploading { get; init; }
    public bool Connected { get; init; }
    public string Notice { get; init; } = "";
    /// <summary>
    /// This is the current time passed to every time-dependent derivation below, so those results
    /// change only when a state carries a new NowMs.
    /// </summary>
    public long NowMs { get; init; }
    public GuestSupportSettings? Support { get; init; }
    public string Search { get; init; } = "";
    public string TicketCategory { get; init; } = "";
    public bool TicketSaving { get; init; }
    public GuestTicketError? TicketError { get; init; }

    public IReadOnlyList<GuestSupportCategory> TicketCategories =>
        Support?.Categories ?? Array.Empty<GuestSupportCategory>();

    /// <summary>
    /// Checks both sources, so the flag can be true from the inbox entry alone, for example while
    /// Conversation is still null.
    /// </summary>
    public bool ActiveIsTicket => Conversation?.Ticket is not null || ActiveEntry?.Ticket is not null;

    public GuestChatTicket? ActiveTicket => GuestTicketLogic.Active(Conversation, ActiveEntry);

    /// <summary>
    /// Unlike ActiveIsTicket, this stays null when only the inbox entry carries a ticket.
    /// </summary>
    public string? ActiveTicketGuestState =>
        Conversation is { Ticket: not null } conv ? GuestTicketLogic.GuestState(conv, NowMs) : null;

    public string MyEmailLc => MyEmail.Trim().ToLowerInvariant();

    /// <summary>
    /// Null when no location matches, including with the empty default LocationId.
    /// </summary>
    public GuestChatLocation? Location => Locations.FirstOrDefault(l => l.Id == LocationId);

    public IReadOnlyList<GuestInboxEntry> Visible =>
        GuestInboxLogic.Filter(View, Entries, MyEmailLc, NowMs, Search, TicketCategory,
            TicketCategories.Select(c => c.Id).ToHashSet(StringComparer.Ordinal));

    public IReadOnlyDictionary<GuestInboxView, GuestInboxLogic.Count> Counts =>
        GuestInboxLogic.Counts(Entries, MyEmailLc, NowMs);

    public int Badge => GuestInboxLogic.Badge(Entries, MyEmailLc, NowMs);

    /// <summary>
    /// Takes the first match; the empty default ActiveId matches only entries whose ConversationId
    /// is also empty.
    /// </summary>
    public GuestInboxEntry? ActiveEntry => Entries.FirstOrDefault(e => e.ConversationId == ActiveId);

    public IReadOnlyList<GuestMessage> Thread =>
        [.. Conversation?.Messages ?? Array.Empty<GuestMessage>(), .. Pending.Select(p => p.Message)];

    public IReadOnlyList<string> AssignCandidates =>
        GuestInboxLogic.AssignCandidates(MyEmailLc, RoutingOperators, Operators, Entries);
}
