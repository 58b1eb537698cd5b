namespace Garvora.Core.Canon;

/// <summary>
/// A named set of switchable stations at a location.
/// </summary>
public sealed record SwitchableStationSet(
    string                 Id,
    string                 Name,
    string                 LocationId,
    IReadOnlyList<string>  StationIds,
    bool                   Active);

/// <summary>
/// A closed station with its reason.
/// </summary>
public sealed record ClosedStation(
    string               Id,
    string               Name,
    ClosedStationReason  Reason);
