using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Garvora.Pos.Money;

/// <summary>
/// Cash-ledger movement (extend / top-up).
/// </summary>
public sealed record LedgerMovement(
    [property: JsonPropertyName("id")] string Id = "",
    [property: JsonPropertyName("type")] string Type = "",
    [property: JsonPropertyName("amountMinor")] long AmountMinor = 0,
    [property: JsonPropertyName("reason")] string? Reason = null,
    [property: JsonPropertyName("at")] string? At = null);

/// <summary>
/// Wraps a failure in shift ledger handling and always keeps the underlying exception as the inner
/// cause.
/// </summary>
public sealed class ShiftLedgerException(string message, Exception inner) : Exception(message, inner);

/// <summary>
/// A locally-durable shift entry. <see cref="Pending"/> means the op hasn't been accepted by
/// the server yet.
/// </summary>
public sealed record LedgerShift {
    [JsonPropertyName("id")]
    public string Id { get; init; } = "";
    /// <summary>Client-minted identity of the open op.</summary>
    [JsonPropertyName("openOpId")]
    public string OpenOpId { get; init; } = "";
    /// <summary>Server-assigned shift id once accepted.</summary>
    [JsonPropertyName("serverId")]
    public string ServerId { get; init; } = "";
    [JsonPropertyName("locationId")]
    public string LocationId { get; init; } = "";
    [JsonPropertyName("cashierSub")]
    public string CashierSub { get; init; } = "";
    [JsonPropertyName("cashierName")]
    public string CashierName { get; init; } = "";
    /// <summary>
    /// Defaults to "open", so a shift read from JSON with no status field counts as open.
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; init; } = "open";
    [JsonPropertyName("openedAt")]
    public string OpenedAt { get; init; } = "";
    [JsonPropertyName("closedAt")]
    public string ClosedAt { get; init; } = "";
    /// <summary>
    /// Amounts are whole minor units in a long, so no fractional or rounding errors can arise.
    /// </summary>
    [JsonPropertyName("openingFloatMinor")]
    public long OpeningFloatMinor { get; init; }
    /// <summary>
    /// Defaults to an empty list rather than null, so callers can enumerate it without a null
    /// check.
    /// </summary>
    [JsonPropertyName("movements")]
    public IReadOnlyList<LedgerMovement> Movements { get; init; } = Array.Empty<LedgerMovement>();
    /// <summary>
    /// Null means no final count has been entered yet, which is different from a count of zero.
    /// </summary>
    [JsonPropertyName("countedMinor")]
    public long? CountedMinor { get; init; }
    [JsonPropertyName("pending")]
    public bool Pending { get; init; }
    /// <summary>
    /// Milliseconds value; the shown code never sets it, so callers must stamp it on each change.
    /// </summary>
    [JsonPropertyName("updatedAtMs")]
    public long UpdatedAtMs { get; init; }

    /// <summary>Ids this shift might be known by: the shift id, the server-assigned id and
    /// the local id derived from the open op id, without empties or duplicates.</summary>
    public IReadOnlyList<string> Names() =>
        new[] { Id, ServerId, ShiftOps.LocalShiftId(OpenOpId) }
            .Where(s => s.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .ToList();
}
