/*
 * Holds an immutable snapshot of the guest-inbox dialog, replaced via init setters and
 * with-expressions rather than mutated. The computed properties are recalculated on every read,
 * not cached, by passing the current fields to GuestInboxLogic. Filtering, counts and the badge
 * all take the normalized email and NowMs from the same snapshot, so they stay consistent with
 * each other.
 */
using System.Linq;

namespace Garvora.Chat.Guest;

/// <summary>
/// Everything the guest-inbox dialog renders, together with the collections derived from it.
/// </summary>
public sealed record GuestInboxState
{
    public bool Started { get; init; }
    public string MyEmail { get; init; } = "";
    public IReadOnlyList<GuestChatLocation> Locations { get; init; } = System.Array.Empty<GuestChatLocation>();
    public string LocationId { get; init; } = "";
    public GuestInboxView View { get; init; } = GuestInboxView.Open;
    public IReadOnlyList<GuestInboxEntry> Entries { get; init; } = System.Array.Empty<GuestInboxEntry>();
    public bool Loading { get; init; }
    public bool Loaded { get; init; }
    public string MediaBaseUrl { get; init; } = "";

    // Canned / labels / routing / presence.
    public bool? ChatEnabled { get; init; }
    public IReadOnlyList<GuestCannedResponse> Canned { get; init; } = System.Array.Empty<GuestCannedResponse>();
    public IReadOnlyList<GuestChatLabel> Labels { get; init; } = System.Array.Empty<GuestChatLabel>();
    public IReadOnlyList<string> RoutingOperators { get; init; } = System.Array.Empty<string>();
    public IReadOnlyList<OperatorStatusRow> Operators { get; init; } = System.Array.Empty<OperatorStatusRow>();
    public string MyStatus { get; init; } = "";

    // Conversation view.
    public string ActiveId { get; init; } = "";
    public GuestConversation? Conversation { get; init; }
    public bool ConversationLoading { get; init; }
    public IReadOnlyList<PendingMessage> Pending { get; init; } = System.Array.Empty<PendingMessage>();
    public bool Busy { get; init; }
    public bool Uploading { get; init; }
    public bool Connected { get; init; }
    public string Notice { get; init; } = "";

    /// <summary>
    /// Filter, Counts and Badge use this value instead of reading a clock, so their time-based
    /// results only change when a new state sets it.
    /// </summary>
    public long NowMs { get; init; }   // current time in ms, injected

    public string MyEmailLc => MyEmail.Trim().ToLowerInvariant();
    /// <summary>
    /// Null when LocationId matches no location, including the empty default.
    /// </summary>
    public GuestChatLocation? Location => Locations.FirstOrDefault(l => l.Id == LocationId);
    public IReadOnlyList<GuestInboxEntry> Visible =>
        GuestInboxLogic.Filter(View, Entries, MyEmailLc, NowMs);
    public IReadOnlyDictionary<GuestInboxView, GuestInboxLogic.Count> Counts =>
        GuestInboxLogic.Counts(Entries, MyEmailLc, NowMs);
    public int Badge => GuestInboxLogic.Badge(Entries, MyEmailLc, NowMs);
    /// <summary>
    /// Null when ActiveId is empty or unmatched; with duplicate ids the first entry wins.
    /// </summary>
    public GuestInboxEntry? ActiveEntry => Entries.FirstOrDefault(e => e.ConversationId == ActiveId);
    public IReadOnlyList<GuestMessage> Thread
    {
        get
        {
            // Copies into a new list so that appending pending messages never alters Conversation;
            // a null conversation yields only pending messages.
            var msgs = new List<GuestMessage>(Conversation?.Messages ?? System.Array.Empty<GuestMessage>());
            // Pending messages always follow confirmed ones, in Pending order.
            msgs.AddRange(Pending.Select(p => p.Message));
            return msgs.AsReadOnly();
        }
    }
    public IReadOnlyList<string> AssignCandidates =>
        GuestInboxLogic.AssignCandidates(MyEmailLc, RoutingOperators, Operators, Entries);
}
