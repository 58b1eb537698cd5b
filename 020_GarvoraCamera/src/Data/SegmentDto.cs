namespace Garvora.Camera.Data;

/// <summary>
/// One rolling segment on the clip timeline, coarse-grained to a single
/// file: its name, start time, size and duration.
/// </summary>
public sealed record SegmentDto(string File, long StartMs, long Bytes, long DurMs);
