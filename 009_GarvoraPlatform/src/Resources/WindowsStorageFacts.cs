namespace Garvora.Platform.Resources;

/// <summary>Raw storage device hints.</summary>
public sealed record WindowsStorageFacts(
    int? BusType,
    bool? SeekPenalty);
