namespace Garvora.Tsd.Pricing;

/// <summary>
/// Garvora.Tsd.PricingState<br/>
/// The tablet's local record of pricing: the repricing per session, the label checks per
/// session, and the products queued for later labelling per warehouse.
/// </summary>
public sealed record PricingState
{
    /// <summary>
    /// Defaults are empty so an unset state answers every lookup with an empty list.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyList<RepricingEntry>> Repricing { get; set; } = new Dictionary<string, IReadOnlyList<RepricingEntry>>();
    public IReadOnlyDictionary<string, IReadOnlyList<AuditEntry>> Audit { get; set; } = new Dictionary<string, IReadOnlyList<AuditEntry>>();
    public IReadOnlyDictionary<string, IReadOnlyList<LaterLabel>> Later { get; init; } = new Dictionary<string, IReadOnlyList<LaterLabel>>();

    /// <summary>
    /// A null or unknown session reads as an empty list, never a missing key.
    /// </summary>
    public IReadOnlyList<RepricingEntry> RepricingOf(string? sessionId) =>
        sessionId is not null && Repricing.TryGetValue(sessionId, out var r) ? r : [];
    public IReadOnlyList<AuditEntry> AuditOf(string? sessionId) =>
        sessionId is not null && Audit.TryGetValue(sessionId, out var a) ? a : [];
    /// <summary>
    /// Unlike the session lookups, warehouseId must not be null, since TryGetValue on a null key
    /// throws.
    /// </summary>
    public IReadOnlyList<LaterLabel> LaterOf(string warehouseId) =>
        Later.TryGetValue(warehouseId, out var l) ? l : [];
}
