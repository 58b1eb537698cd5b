using System.Text.Json.Nodes;

namespace Garvora.Business.Codes;

/// <summary>
/// A QR client code enriched for the admin panel: the persisted record plus everything needed to
/// render an edit form and the public QR view (service charge, menu).
/// </summary>
public sealed record ClientCode
{
    // ── persisted record ──

    /// <summary>Bare id as encoded in the QR URL.</summary>
    public required string Id { get; init; }

    public required string Name { get; init; }

    /// <summary>Owning location. Codes are scoped per location.</summary>
    public required string LocationId { get; init; }

    public string? LocationName { get; init; }

    /// <summary>Creation timestamp as stored.</summary>
    public string? CreatedAt { get; init; }

    public int? SortOrder { get; init; }

    // ── enrichment ──

    public bool ServiceFeeEnabled { get; init; }
    /// <summary>
    /// Read together with ServiceFeeType. For "percent" it is a percentage, otherwise a fixed
    /// amount. Nothing here restricts its range.
    /// </summary>
    public double ServiceFeeValue { get; init; }

    /// <summary>"fixed" or "percent".</summary>
    public string ServiceFeeType { get; init; } = "fixed";

    public bool MenuLanguagesEnabled { get; init; }

    /// <summary>A custom menu was selected for this code.</summary>
    public bool HasCustomMenu { get; init; }

    /// <summary>A delivery option was selected the same way.</summary>
    public bool HasDeliveryOverride { get; init; }

    public bool IsActive { get; init; } = true;

    public int UsageCount { get; init; }

    /// <summary>Full code JSON document — superset for the edit form.</summary>
    public JsonObject Raw { get; init; } = [];

    /// <summary>
    /// Customer-facing URL the QR resolves to. The id is uppercased so the displayed URL matches the
    /// QR content.
    /// </summary>
    public string PublicUrl(string codesHost) => $"https://{codesHost}/{Id.ToUpperInvariant()}";

    /// <summary>The exact string encoded in the QR image.</summary>
    public string QrContent(string codesHost) => $"HTTPS://{codesHost.ToUpperInvariant()}/{Id.ToUpperInvariant()}";
}
