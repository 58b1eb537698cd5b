/*
 * Immutable records describing a delivery's progress for display: a courier track point bound to
 * camel-case JSON names, an ETA, proof-of-delivery state, and an aggregate view that bundles these
 * with the step list and live, delivered, stopped and staleness flags.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Garvora.Business.Delivery;

/// <summary>
/// Every member is nullable, so a payload that omits fields still deserializes, leaving those
/// members null.
/// </summary>
public sealed record DeliveryTrackPoint(
    [property: JsonPropertyName("lat")] double? Lat,
    [property: JsonPropertyName("lng")] double? Lng,
    [property: JsonPropertyName("atMs")] long? AtMs,
    [property: JsonPropertyName("etaMin")] double? EtaMin,
    [property: JsonPropertyName("status")] string? Status,
    [property: JsonPropertyName("courierName")] string? CourierName,
    [property: JsonPropertyName("assignmentSub")] string? AssignmentSub,
    [property: JsonPropertyName("assignmentTakenAt")] string? AssignmentTakenAt);

public sealed record DeliveryEta(
    [property: JsonPropertyName("minutes")] int Minutes,
    [property: JsonPropertyName("straightLine")] bool StraightLine);

public sealed record DeliveryPodView(
    string PinStatus,
    long? PinVerifiedAtMs,
    string? OverrideReason,
    string? OverrideBy,
    string? PhotoStatus,
    string? PhotoKey,
    int Failures,
    bool Blocked,
    bool PinAwaiting)
{
    /// <summary>
    /// True if the status is one of the three listed values, or if a non-blank key exists; for
    /// example, a null status with key "a" still counts.
    /// </summary>
    public bool CanShowPhoto => PhotoStatus is "uploaded" or "pending" or "failed" || !string.IsNullOrWhiteSpace(PhotoKey);

    /// <summary>
    /// Delivered orders never show failures; otherwise Failures 0 with Blocked true still yields
    /// true.
    /// </summary>
    public bool ShowFailures(bool delivered) => !delivered && (Failures > 0 || Blocked);
}

public sealed record DeliveryProgressView(
    string? CourierName,
    IReadOnlyList<DeliveryStepView> Steps,
    bool Live,
    bool Delivered,
    bool Stopped,
    DeliveryTrackPoint? Track,
    int? TrackAgeSec,
    bool TrackStale,
    DeliveryEta? Eta,
    DeliveryPodView Pod);
