using System.Collections.Generic;
using System.Text.Json;

namespace Garvora.Voice;

/// <summary>
/// Slim shape of a menu item sent with the request. Cuts payload size
/// vs. serializing <c>MenuItem</c> directly while exposing every field the
/// server LLM tool prompt actually consults: localized names for matching,
/// price for &quot;how much…&quot; / &quot;highest price&quot; queries.
/// </summary>
public sealed record MenuItemCompact
{
    /// <summary>
    /// Required so that every item the server names can be mapped back to a menu entry by its Id.
    /// </summary>
    public required string Id { get; init; }
    /// <summary>
    /// Display name in the operator's primary language; translations are optional and may be null.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Localized names keyed by ISO 639-1 language code
    /// (<c>"en"</c>, <c>"fr"</c>, <c>"ru"</c>, ...). Carried alongside
    /// <see cref="Name"/> so the server-side LLM prompt can resolve a
    /// guest's utterance to an item even when their locale differs from
    /// the operator's primary-language display name.
    /// </summary>
    public Dictionary<string, string>? NameTranslations { get; init; }

    /// <summary>
    /// Going price for the item. Lets the server LLM filter/rank against
    /// &quot;cheapest fish&quot;, &quot;highest-priced appetizer&quot;,
    /// &quot;how much is the bronzino&quot; queries.
    /// </summary>
    public double? Price { get; init; }
}

/// <summary>
/// Slim category mirror; ensures the JSON payload stays compact and
/// decouples the service contract from UX-side <c>MenuCategory</c> /
/// <c>MenuItem</c> property churn.
/// </summary>
public sealed record CategoryCompact
{
    /// <summary>
    /// Required, like the item Id, so a category can be referred to unambiguously.
    /// </summary>
    public required string Id { get; init; }
    /// <summary>
    /// Primary-language category name; it is used whenever NameTranslations is null or lacks the
    /// guest's language.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Localized category names keyed by ISO 639-1 code. Same purpose as
    /// <see cref="MenuItemCompact.NameTranslations"/> — lets the LLM match
    /// &quot;appetizers&quot; / &quot;starters&quot; / &quot;primi&quot; /
    /// &quot;закуски&quot; to the same category regardless of which language
    /// the guest used.
    /// </summary>
    public Dictionary<string, string>? NameTranslations { get; init; }

    /// <summary>
    /// Not required and has no initializer, so a category built without items carries null here
    /// rather than an empty list.
    /// </summary>
    public List<MenuItemCompact> Items { get; init; }
}

/// <summary>
/// Slim location mirror carrying just the fields the server LLM needs to
/// answer &quot;what&apos;s your currency / tax / service charge&quot;
/// queries locally. Bundling this with the voice request lets the system
/// prompt be specific about THIS restaurant&apos;s numbers instead of a
/// generic &lt;CUR&gt;/&lt;VAT&gt; placeholder.
/// </summary>
public sealed record LocationCompact
{
    /// <summary>
    /// Required identity fields; the remaining pricing fields fall back to defaults when omitted.
    /// </summary>
    public required string Id { get; init; }
    /// <summary>
    /// Venue display name, sent with the pricing fields below.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>ISO 4217 currency code from <c>Location.Currency.Code</c> (e.g. <c>EUR</c>, <c>USD</c>, <c>GBP</c>).</summary>
    public string Currency { get; init; }

    /// <summary>True when the location charges a per-bill service charge.</summary>
    public bool ServiceChargeEnabled { get; init; }

    /// <summary>Service charge value, in <see cref="ServiceChargeType"/> semantics.</summary>
    public double ServiceCharge { get; init; }

    /// <summary>
    /// "percent" or "fixed" (mirrors <c>LocationPricing.ServiceChargeType</c>).
    /// Lets the LLM say "15 percent" or "5 euros flat" appropriately.
    /// </summary>
    public string ServiceChargeType { get; init; }

    /// <summary>The venue's business type (cafe, shop, salon …); null when unknown.</summary>
    public string? BusinessType { get; init; }

    /// <summary>The venue's time zone; null when unknown.</summary>
    public string? Timezone { get; init; }
}

/// <summary>
/// One voice request: text in Transcript or encoded Audio with its MimeType, plus the menu, venue,
/// locale and page context the server needs in a single round trip.
/// </summary>
public sealed record VoiceRequest
{
    public string? Transcript { get; init; }
    /// <summary>
    /// The shown code does not enforce that only one of Transcript or Audio is set, so both may
    /// arrive together or both be null.
    /// </summary>
    public string? Audio { get; init; }
    /// <summary>
    /// Defaults to WAV when the sender sets no type; an explicit null overrides the default.
    /// </summary>
    public string? MimeType { get; init; } = "audio/wav";

    /// <summary>Compact menu payload sent with the request so the server can serve the prompt without a follow-up round trip.</summary>
    public List<CategoryCompact> MenuData { get; init; } = new();
    /// <summary>
    /// List of locations, empty by default, so serializers emit an empty array rather than null
    /// when no venue data is attached.
    /// </summary>
    public List<LocationCompact> Locations { get; init; } = new();
    /// <summary>
    /// Defaults to English when the client supplies no locale.
    /// </summary>
    public string Locale { get; init; } = "en";
    /// <summary>
    /// Page gate that scopes what the server may change; AppContext below carries the free-form UI
    /// state.
    /// </summary>
    public string? CurrentPage { get; init; }

    /// <summary>
    /// Prior turns of the conversation, oldest first, capped client-side to
    /// the last few exchanges. Voice is a stateless REST interaction today, so
    /// the client (which owns the session memory) is the only place this can
    /// live — the server just forwards it into the LLM prompt as context.
    /// </summary>
    public List<ConversationTurn> ConversationHistory { get; init; } = new();

    /// <summary>
    /// Short machine-readable description of what the guest is currently doing,
    /// e.g. <c>page=menu; viewing="Sea Bass"; cart=[1x Sea Bass]; seated_by_barcode=True</c>.
    /// Distinct from <see cref="CurrentPage"/>: this carries the UI state that lets the
    /// LLM answer referentially ("how does this taste?" about the dish on screen) while
    /// the page gate still scopes what it may mutate. Server-rendered into the prompt's
    /// APP CONTEXT block — no behaviors depend on its exact format, so it is free-form.
    /// </summary>
    public string? AppContext { get; init; }

    /// <summary>The input-forms setting (1 = the page can show the forms the model asks for); null leaves it unset.</summary>
    public int? InputForms { get; init; }
    /// <summary>The filled-in form sent back as the answer the model is waiting for.</summary>
    public JsonElement? InputReply { get; init; }
}
