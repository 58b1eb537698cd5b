namespace Garvora.Chat.Guest;
#nullable enable


/// <summary>
/// The guest *chat* ticket (spec/chat/config.md §30) — the SPA's view of the
/// bound conversation's ticket: the {@link Display} is a *private* capability
/// (only whoever holds it may rejoin), the `Ref` lets the matcher find the
/// mail thread later, the `Fields` are the guest's committed values and
/// `EmailVerified` is the §30.4 credentialing step.
/// </summary>
public sealed record GuestChatTicket
{
    /// <summary>The ticket number.</summary>
    public int Number { get; init; }

    /// <summary>`<code>&lt;group prefix&gt;/&lt;number&gt;</code>` — what the guest quotes back and what rejoin resolves.</summary>
    public string Display { get; init; } = "";

    /// <summary>The guest's subject line ("" while still pending).</summary>
    public string Subject { get; init; } = "";

    /// <summary>
    /// The bucket key of the *operator's* ticket group — NOT the UI form
    /// label — open-ended per deployment (`plugin.json`
    /// `guestTicketing.categories`), e.g. `order`/`reservation`/`account`/`other`
    /// on a shop site.
    /// </summary>
    public string Category { get; init; } = "";

    /// <summary>The plugin reference, optional (§30.1).</summary>
    public GuestTicketRef? Ref { get; init; }

    /// <summary>The guest's committed values (`order`, `card_last4`, `email`, …) — per-deployment free-form.</summary>
    public System.Collections.Generic.IReadOnlyDictionary<string, string> Fields { get; init; } = new System.Collections.Generic.Dictionary<string, string>();

    /// <summary>The source tag (`widget` by default).</summary>
    public string Source { get; init; } = "widget";

    /// <summary>The §30.4 gate — flipped by `guest/verify-email`.</summary>
    public bool EmailVerified { get; init; }

    /// <summary>The verified email's reopen deadline (spec §31.2), or "" before verification.</summary>
    public string ReopenUntil { get; init; } = "";
}
