using System.Text.Json.Nodes;

namespace Garvora.Camera.Data;

/// <summary>
/// GET /recordings/list — metadata over discovered segments.
/// Sorted newest-first on startMs; the open segment's duration is clamped to elapsed-so-far.
/// </summary>
public sealed record RecordingsDto(
    IReadOnlyList<SegmentDto> Segments,
    bool Recording)
{
    // hand-written Equals/GetHashCode — a record compares the segment list by reference, not content.
    public bool Equals(RecordingsDto? other) =>
        other is not null
        && Recording == other.Recording
        && Segments.SequenceEqual(other.Segments);

    /// <summary>
    /// Equal lists have equal counts, so hashing the count keeps the hash consistent with the
    /// content-based Equals.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Recording, Segments.Count);
}

/// <summary>The <c>meta/recordings.json</c> file wire format — emit/parse pinned in both directions.</summary>
public static class RecordingsCodec
{
    /// <summary>A segment file found on disk: its name, start time and size.</summary>
    public sealed record OnDisk(string File, long StartMs, long Bytes);

    /// <summary><paramref name="segments"/> newest-first with durations derived: while recording, the
    /// newest segment is open and gets <paramref name="nowMs"/>−start clamped to
    /// <paramref name="segmentDurMs"/>; every other segment gets <paramref name="segmentDurMs"/>.</summary>
    public static string Build(IEnumerable<OnDisk> segments, bool recording,
                               long segmentDurMs, long nowMs)
    {
        // Newest-first order is the wire contract, and it also puts the open segment at index 0.
        var ordered = segments.OrderByDescending(s => s.StartMs).ToList();
        long? newest = ordered.Count > 0 ? ordered[0].StartMs : null;
        var arr = new JsonArray();
        foreach (var s in ordered)
        {
            // A second segment with the same start as the newest also counts as open while
            // recording.
            bool open = s.StartMs == newest && recording;
            // Clamping keeps the open duration within 0..segmentDurMs when the clock is behind the
            // start or the segment overran; e.g. start 1000, now 4500, dur 60000 gives 3500.
            long durMs = open
                ? Math.Clamp(nowMs - s.StartMs, 0, segmentDurMs)
                : segmentDurMs;
            arr.Add(new JsonObject
            {
                ["file"] = s.File, ["startMs"] = s.StartMs, ["bytes"] = s.Bytes, ["durMs"] = durMs,
            });
        }
        return new JsonObject { ["segments"] = arr, ["recording"] = recording }
            .ToJsonString(Json.Compact);
    }

    public static RecordingsDto Parse(string raw)
    {
        var o = Json.ParseObject(raw) ?? throw new FormatException("recordings: not a JSON object");
        var segs = new List<SegmentDto>();
        if (o["segments"] is JsonArray arr) foreach (var n in arr)
        {
            // Entries that are not objects, or that have a missing or invalid file name, are
            // dropped rather than failing the whole parse.
            if (n is not JsonObject so) continue;
            string? f = Json.Content(Json.Prim(so, "file"));
            if (f is null || !Recorder.SegmentName.IsValid(f)) continue;
            // Missing numeric fields default to 0, so a segment with durMs 0 is later skipped by
            // clip planning.
            segs.Add(new SegmentDto(f, Json.LongOf(so, "startMs") ?? 0,
                                   Json.LongOf(so, "bytes") ?? 0, Json.LongOf(so, "durMs") ?? 0));
        }
        return new RecordingsDto(segs, Json.BoolOf(o, "recording") ?? false);
    }
}
