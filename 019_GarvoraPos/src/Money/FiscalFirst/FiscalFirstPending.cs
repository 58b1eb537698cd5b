using System.Text.Json.Nodes;

namespace Garvora.Pos.Money.FiscalFirst;

/// <summary>
/// One order's pending fiscal-first situation: a payment taken whose fiscal receipt is still
/// to be issued, together with the sealed sale and result to replay.
/// </summary>
public sealed record FiscalFirstPending
{
    /// <summary>
    /// The store checks this value in only two spellings. Awaiting lists only "awaiting" rows, and
    /// NextAttempt and the sweep in Drop act only on "refunded".
    /// </summary>
    public string State { get; init; } = "awaiting";

    public required string LocationId { get; init; }

    public required string OrderId { get; init; }

    public string? OrderNumber { get; init; }

    /// <summary>The payment method of the parked payment.</summary>
    public required string Method { get; init; }

    public double Amount { get; init; }

    /// <summary>Tip riding the same payment.</summary>
    public double Tip { get; init; }

    public required string OpId { get; init; }

    /// <summary>1 first; <see cref="FiscalFirstStore.NextAttempt"/> is 1 unless the previous
    /// attempt was refunded.</summary>
    public int Attempt { get; init; } = 1;

    public string? FiscalNo { get; init; }

    /// <summary>
    /// Awaiting sorts by this string ordinally. That matches time order only while every writer
    /// uses the fixed-width form MarkRefunded writes ("yyyy-MM-ddTHH:mm:ssZ").
    /// </summary>
    public string? At { get; init; }

    public string? By { get; init; }

    /// <summary>The to-be-issued sale sealed at charge time. Null once refunded.</summary>
    public JsonObject? Sale { get; init; }

    /// <summary>The result sealed at charge time. Null once refunded.</summary>
    public JsonNode? Result { get; init; }

    /// <summary>Which screen or flow parked the order.</summary>
    public string? Via { get; init; }
}
