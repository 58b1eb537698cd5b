using System.Collections.Generic;
using System.Linq;

namespace Garvora.Chat.Guest;

/// <summary>Operator inbox queue views.</summary>
public static class GuestInboxViews
{
    /// <summary>Bookmark/URL id.</summary>
    public static string Id(this GuestInboxView v) => v switch
    {
        GuestInboxView.Mine => "mine",
        GuestInboxView.Unassigned => "unassigned",
        GuestInboxView.Open => "open",
        GuestInboxView.Bot => "bot",
        GuestInboxView.Pending => "pending",
        GuestInboxView.Snoozed => "snoozed",
        GuestInboxView.Tickets => "tickets",
        _ => "resolved",
    };

    /// <summary>Every view in enumerator order.</summary>
    public static readonly IReadOnlyList<GuestInboxView> All = System.Enum.GetValues<GuestInboxView>();

    /// <summary>Parse a view from its bookmarkable id (`mine`, `unassigned`, `open`, `resolved`), with fallback.</summary>
    /// <remarks>Unknown strings fall back to <see cref="GuestInboxView.Open"/>.</remarks>
    public static GuestInboxView Parse(string raw)
    {
        // Matching is exact and case-sensitive against Id(), so "Mine", a null or an empty string
        // all fall back to Open. Id() maps any value it doesn't list to "resolved".
        return All.FirstOrDefault(v => v.Id() == raw, GuestInboxView.Open);
    }
}
