/*
 * Typed shapes for an order's point-of-sale payment and the list of partial payments inside it,
 * mapped to wire keys through JsonPropertyName.
 */
namespace Garvora.Core.Models;

using System.Collections.Generic;
using System.Text.Json.Serialization;

using Garvora.Core.Json;

/// <summary>The point-of-sale payment node.</summary>
public sealed record OrderPosPayment : WireModel
{
    [JsonPropertyName("precheckAt")]
    public string? PrecheckAt { get; set; }

    [JsonPropertyName("partials")]
    public List<OrderPartialPayment>? Partials { get; set; }
}

/// <summary>A single partial payment.</summary>
public sealed record OrderPartialPayment : WireModel
{
    [JsonPropertyName("id")]
    public string? Id { get; set; }

    /// <summary>
    /// Unlike the nullable TipMinor, this is non-nullable, so a missing key reads as 0 and cannot
    /// be told apart from a zero amount.
    /// </summary>
    [JsonPropertyName("amountMinor")]
    public double AmountMinor { get; set; }

    [JsonPropertyName("method")]
    public string? Method { get; set; }

    [JsonPropertyName("mode")]
    public string? Mode { get; set; }

    [JsonPropertyName("paidAt")]
    public string? PaidAt { get; set; }

    [JsonPropertyName("provider")]
    public string? Provider { get; set; }

    [JsonPropertyName("tipMinor")]
    public double? TipMinor { get; set; }
}
