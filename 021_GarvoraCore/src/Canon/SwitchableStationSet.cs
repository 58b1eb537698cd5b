namespace Garvora.Core.Canon;

/// <summary>
/// A named group of stations a schedule list can switch to, carrying its own
/// member stations and whether the group is active.
/// </summary>
public sealed record SwitchableStationSet(
    string Id, string Name, string LocationId, IReadOnlyList<string> StationIds, bool Active);
