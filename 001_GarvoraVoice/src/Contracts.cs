using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Garvora.Voice;

/// <summary>
/// Record equality compares these lists by reference, so two views with the same rows are equal
/// only if they share the same list instances.
/// </summary>
public sealed record MultiChangeView
{
    /// <summary>
    /// No JsonPropertyName attributes here, so JSON names follow the serializer options; a property
    /// absent from the JSON keeps its empty default.
    /// </summary>
    public string Id { get; init; } = "";
    public string ConfirmCode { get; init; } = "";
    public string State { get; init; } = "";
    /// <summary>
    /// Kept as text; nothing here parses or checks the expiry.
    /// </summary>
    public string ExpiresAt { get; init; } = "";
    public bool WritesEnabled { get; init; }
    public string PlanHash { get; init; } = "";
    public string Link { get; init; } = "";
    public List<MultiChangeRow> Changes { get; init; } = new();
    public List<MultiChangeReject> Rejected { get; init; } = new();
    /// <summary>
    /// Defaults to all-zero counts when the payload has no summary.
    /// </summary>
    public MultiChangeSummary Summary { get; init; } = new();
}

public sealed record MultiChangeSummary
{
    public int Total { get; init; }
    public int Accepted { get; init; }
    public int Rejected { get; init; }
    public int Applied { get; init; }
    public int Submitted { get; init; }
    public int Failed { get; init; }
    public int Skipped { get; init; }
}

/// <summary>
/// Recommendation-only offer: at most one panel index to open,
/// and one allowlisted action the user confirms before Voice runs it.
/// Never a generated click path — the panel matches Kind/Tab/FieldId.
/// </summary>
public sealed record VoiceConsultOffer
{
    /// <summary>none | open-panel | command</summary>
    public string Kind { get; init; } = "none";
    public string Label { get; init; } = "";
    public string Subsystem { get; init; } = "";
    /// <summary>Dashboard page key (e.g. customer, price-list).</summary>
    public string Page { get; init; } = "";
    public string Tab { get; init; } = "";
    /// <summary>Field/row id within the page (optional).</summary>
    public string FieldId { get; init; } = "";
    public string Action { get; init; } = "";
}

/// <summary>
/// Read-only Voice Advisor answer. Metadata-only — never a
/// write/publish/sync authority token.
/// </summary>
public sealed record VoiceConsultResult
{
    /// <summary>
    /// Unlike the other members, this one has no JsonPropertyName, so its JSON name follows the
    /// serializer's naming policy.
    /// </summary>
    public string Intent { get; init; } = "";
    /// <summary>answered | not-implemented | needs-auth</summary>
    [JsonPropertyName("verdict")]
    public string Verdict { get; init; } = "";

    /// <summary>
    /// Renaming a property leaves the wire name fixed by the attribute.
    /// </summary>
    [JsonPropertyName("capabilities")]
    public List<string> Capabilities { get; init; } = [];

    [JsonPropertyName("subsystem")]
    public string Subsystem { get; init; } = "";

    [JsonPropertyName("page")]
    public string Page { get; init; } = "";

    [JsonPropertyName("tab")]
    public string Tab { get; init; } = "";

    [JsonPropertyName("maturity")]
    public string Maturity { get; init; } = "";

    [JsonPropertyName("gateReason")]
    public string GateReason { get; init; } = "";

    /// <summary>Primary deep link (first of Links).</summary>
    [JsonPropertyName("link")]
    public string Link { get; init; } = "";

    [JsonPropertyName("links")]
    public List<string> Links { get; init; } = [];

    /// <summary>none | open-panel | command</summary>
    [JsonPropertyName("offerKind")]
    public string OfferKind { get; init; } = "none";

    /// <summary>
    /// Null when no offer is sent; the record does not tie it to OfferKind, which keeps its own
    /// "none" default.
    /// </summary>
    [JsonPropertyName("offer")]
    public VoiceConsultOffer? Offer { get; init; }

    [JsonPropertyName("summary")]
    public string Summary { get; init; } = "";

    [JsonPropertyName("advice")]
    public string Advice { get; init; } = "";

    [JsonPropertyName("vertical")]
    public string Vertical { get; init; } = "";

    /// <summary>onboarding | signed-off | null when unknown.</summary>
    [JsonPropertyName("accountStage")]
    public string AccountStage { get; init; } = "";

    /// <summary>
    /// Read-only posture hint: true when growth/diagnosis should offer
    /// support enrichment (connect/consent); consult never starts it.
    /// </summary>
    [JsonPropertyName("supportSuggested")]
    public bool SupportSuggested { get; init; }
}
