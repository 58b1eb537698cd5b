namespace Garvora.Core.Canon;

/// <summary>One station out of the switchable picker, and why.</summary>
public sealed record ClosedStation(string Id, string Name, ClosedStationReason Reason);
