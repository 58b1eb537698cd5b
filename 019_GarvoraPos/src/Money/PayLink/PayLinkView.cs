using System.Text.Json.Nodes;

namespace Garvora.Pos.Money.PayLink;

/// <summary>A decoded pay link — what the tile draws. Every field but the state is optional because the server does not
/// promise them on every answer.</summary>
public sealed record PayLinkView(string Id, string State, string Channel, double? Amount, string Currency,
    string? ExpiresAt, string? CreatedAt, string? SentAt, string? PaidAt, string? Url)
{
    /// <summary>The state the tile draws: the recorded one, reconciled against the clock. The link's register is STORED
    /// state + derived expiry — past <c>expires_at</c> a link still reads "active" until something marks it, so drawing
    /// that stored value counts down at zero and strands the cashier there. Only "active" can become expired, and only
    /// past a readable deadline; an unreadable one keeps the recorded state rather than inventing a verdict.</summary>
    public string EffectiveState(DateTimeOffset now) => State is "active" && PosPayLink.ParseIso(ExpiresAt) is { } deadline && now >= deadline
        ? "expired"
        : State;
}

/// <summary>The outcome of a write, as the cinema decides it: a created link the tile now holds, or a server
/// refusal carrying its <c>error_code</c> — drawn as the server's own words, never re-derived.</summary>
public abstract record PayLinkCall
{
    /// <summary>
    /// A created link, with the sale's payment status from the same answer. Replayed is carried
    /// through as reported, not worked out here. The view replaces whatever the tile showed before.
    /// </summary>
    public sealed record Ok(PayLinkView View, string PaymentStatus, bool Replayed) : PayLinkCall;
    /// <summary>
    /// Code is the server's error_code exactly as sent. It is shown as given, not mapped to a local
    /// reason, so a code the terminal has never seen still reaches the cashier.
    /// </summary>
    public sealed record Refused(string Code) : PayLinkCall;
}

/// <summary>Everything the cinema's pay-link MDA reads, the device-verified truth included.</summary>
public sealed record PayLinkGiven
{
    /// <summary>The business country, to read the rule artifact for; empty when the business did not say.</summary>
    public string Country { get; init; } = "";

    /// <summary>Whether this terminal has a network at all.</summary>
    public bool Online { get; init; } = true;

    /// <summary>Whether the payments service itself is reachable — pay links ride it.</summary>
    public bool OnlinePayment { get; init; } = true;

    /// <summary>Whether the OTP/SMS channel is reachable, so the SMS choice is offered only when it can be used.</summary>
    public bool SmsAvailable { get; init; }

    /// <summary>The device's clock.</summary>
    public DateTimeOffset Now { get; init; }

    /// <summary>The customer's id — the terminal's own id when the sale is anonymous.</summary>
    public string CustomerId { get; init; } = "";

    /// <summary>The business's current settings.</summary>
    public JsonNode? Settings { get; init; }

    /// <summary>Whether the enabled KKT reports internet settlements — the only device that can take the call.</summary>
    public bool KktInternetSettlements { get; init; }

    /// <summary>Whether the business country's ecommerce payment rules could be read. A KKT proves the KIND of taker; the
    /// country artifact must also say internet settlements are allowed.</summary>
    public bool? EcommerceRulesKnown { get; init; }

    /// <summary>The cart's total.</summary>
    public double Total { get; init; }

    /// <summary>How many lines the cart holds.</summary>
    public int LineCount { get; init; }

    /// <summary>The sale's current payment status.</summary>
    public string PaymentStatus { get; init; } = "";

    /// <summary>The sale's fiscal-first state.</summary>
    public string? FiscalFirstState { get; init; }

    /// <summary>The one link on the sale, when there is one — the tile is drawn from it.</summary>
    public JsonObject? Link { get; init; }
}
