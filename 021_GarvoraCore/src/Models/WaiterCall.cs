using System.Text.Json.Serialization;
using Garvora.Core.Json;

namespace Garvora.Core.Models;

/// <summary>
/// Customer's "I need help" button. The customer taps it on their
/// own phone and the waiter picks it up on a shared staff surface.
///
/// A customer can only ever have zero or one open request at a
/// time, and the waiter can either acknowledge it (clear
/// <see cref="Active"/>) or not.
/// </summary>
public sealed record WaiterCall : WireModel
{
    /// <summary>
    /// True while the request is open. Set to <c>true</c> when the
    /// customer raises the request and flipped to <c>false</c> when
    /// it is acknowledged or cleared.
    /// </summary>
    [JsonPropertyName("active")]
    [JsonInclude]
    public bool Active { get; init; }

    /// <summary>
    /// When the customer first tapped the button. Lets the staff
    /// UI sort requests oldest first across multiple tables.
    /// </summary>
    [JsonPropertyName("timestamp")]
    [JsonInclude]
    public string? Timestamp { get; init; }

    /// <summary>
    /// When the request was cleared.
    /// </summary>
    [JsonPropertyName("dismissedAt")]
    [JsonInclude]
    public string? DismissedAt { get; init; }

    /// <summary>
    /// Lifecycle reason, e.g. <c>"dismissed"</c> or <c>"cleared"</c>.
    /// </summary>
    [JsonPropertyName("reason")]
    [JsonInclude]
    public string? Reason { get; init; }

    /// <summary>
    /// Optional free-form string; null when not supplied, and no format is enforced here.
    /// </summary>
    [JsonPropertyName("language")]
    [JsonInclude]
    public string? Language { get; init; }
}
