namespace Garvora.Camera.Clips;

/// <summary>
/// Clip planning: the covering segments for [fromMs,toMs) with per-segment in-range clamps — pure.
/// </summary>
public static class ClipPlan
{
    public sealed record Segment(string Name, long StartMs, long DurMs);
    public sealed record Part(string Name, long StartOffsetMs, long EndOffsetMs)
    {
        public long DurationMs => EndOffsetMs - StartOffsetMs;
    }

    /// <summary>Slack past the window end before the plan is considered final (10s).</summary>
    public const long FinalizeSlackMs = 10_000;

    /// <summary>Segments overlapping the half-open window in time order with in-range clamps;
    /// empty for a non-positive window (and for fromMs==toMs).</summary>
    public static IReadOnlyList<Part> Plan(IEnumerable<Segment> segments, long fromMs, long toMs)
    {
        // A window of zero or negative length yields no parts rather than throwing.
        if (toMs <= fromMs) return Array.Empty<Part>();
        var parts = new List<Part>();
        // Segments with no duration can never overlap a window, and sorting gives parts in
        // playback order.
        foreach (var s in segments.Where(s => s.DurMs > 0).OrderBy(s => s.StartMs))
        {
            long segEnd = s.StartMs + s.DurMs;
            // Half-open test: a segment ending exactly at fromMs, or starting exactly at toMs,
            // does not overlap.
            if (segEnd <= fromMs || s.StartMs >= toMs) continue;
            // Offsets are relative to the segment start; e.g. start 60000, dur 60000, window
            // [90000,150000) gives 30000..60000.
            long start = Math.Max(fromMs - s.StartMs, 0);
            long end = Math.Min(toMs - s.StartMs, s.DurMs);
            // Guards against a zero-length part after clamping.
            if (end > start) parts.Add(new Part(s.Name, start, end));
        }
        return parts;
    }

    /// <summary>Segment durations are DERIVED: boundaries are known, duration is the gap to the next
    /// segment start; the newest (open) segment gets <paramref name="defaultDurMs"/>.</summary>
    public static IReadOnlyList<Segment> SegmentsWithDurations(
        IEnumerable<(string Name, long StartMs)> starts, long defaultDurMs)
    {
        var ordered = starts.OrderBy(s => s.StartMs).ToList();
        var result = new List<Segment>(ordered.Count);
        for (int i = 0; i < ordered.Count; i++)
        {
            // Duplicate starts give a gap of 0 instead of a negative duration; only the last
            // (newest) entry uses defaultDurMs.
            long dur = i + 1 < ordered.Count
                ? Math.Max(ordered[i + 1].StartMs - ordered[i].StartMs, 0)
                : defaultDurMs;
            result.Add(new Segment(ordered[i].Name, ordered[i].StartMs, dur));
        }
        return result;
    }

    /// <summary>Whether end-of-window finalization has happened: opening the plan waits out the
    /// finalize slack because the writer keeps the newest segment OPEN.</summary>
    public static bool IsReady(long toMs, long nowMs, long finalizeSlackMs = FinalizeSlackMs)
        => nowMs >= toMs + finalizeSlackMs;
}
/// <summary>
/// The window protection file (<c>protected-windows.json</c>) — server-side protection that survives
/// client loss. Windows are authoritative for retention; the TTL bounds abandoned ones to ≤24h by
/// default. The file holds no secrets.
/// </summary>
public sealed class ClipProtection
{
    public sealed record Window(string EventId, long FromMs, long ToMs, long ExpiresAtMs);

    public const int MaxWindows = 24;
    public const long DefaultTtlMs = 24L * 60 * 60 * 1000;
    private const string FileName = "protected-windows.json";

    private readonly string _file;
    private readonly List<Window> _windows = new();
    private readonly object _gate = new();

    public ClipProtection(string dir)
    {
        Directory.CreateDirectory(dir);
        _file = Path.Combine(dir, FileName);
        Load();
    }

    /// <summary>Register (idempotent on eventId — upsert shifts) with a bounded TTL so abandoned
    /// clients don't protect forever.</summary>
    public void Protect(string eventId, long fromMs, long toMs, long nowMs,
        long ttlMs = DefaultTtlMs)
    {
        lock (_gate)
        {
            var window = new Window(eventId, fromMs, toMs, nowMs + ttlMs);
            // Upsert keeps one window per eventId; re-protecting replaces the range and restarts
            // the TTL.
            int at = _windows.FindIndex(x => x.EventId == eventId);
            if (at >= 0) _windows[at] = window; else _windows.Add(window);
            // Purging before trimming lets expired windows free their slots first.
            PurgeExpired(nowMs);
            // When over the cap, the window with the earliest end is evicted one at a time until
            // MaxWindows remain.
            while (_windows.Count > MaxWindows)
                _windows.Remove(_windows.OrderBy(x => x.ToMs).Take(_windows.Count - MaxWindows).First());
            Persist();
        }
    }

    public void Release(string eventId)
    {
        // Only rewrites the file when something was actually removed.
        lock (_gate) { if (_windows.RemoveAll(w => w.EventId == eventId) > 0) Persist(); }
    }

    public IReadOnlyList<Window> Active(long nowMs)
    {
        lock (_gate)
        {
            // Reads also drop expired windows and persist that change, so the file shrinks without
            // a writer.
            if (PurgeExpired(nowMs)) Persist();
            // A copy is returned so callers never observe later mutation under the lock.
            return _windows.ToList();
        }
    }

    /// <summary>True when the segment span overlaps any live window — retention never unlinks these.</summary>
    public bool IsProtected(long segStartMs, long segDurMs, long nowMs)
    {
        lock (_gate)
        {
            if (PurgeExpired(nowMs)) Persist();
            long segEnd = segStartMs + segDurMs;
            // Half-open overlap, matching Plan: touching endpoints do not protect.
            return _windows.Any(w => w.FromMs < segEnd && segStartMs < w.ToMs);
        }
    }

    /// <summary>
    /// A window expires at exactly ExpiresAtMs, not after it.
    /// </summary>
    private bool PurgeExpired(long nowMs) => _windows.RemoveAll(w => w.ExpiresAtMs <= nowMs) > 0;

    /// <summary>A missing or unreadable file means no windows; incomplete entries are skipped.</summary>
    private void Load()
    {
        string? raw = Garvora.Camera.Data.AtomicFile.Read(_file);
        if (raw is null) return;
        try
        {
            if (System.Text.Json.Nodes.JsonNode.Parse(raw) is not System.Text.Json.Nodes.JsonArray arr)
                return;
            foreach (var item in arr)
            {
                if (item is not System.Text.Json.Nodes.JsonObject o) continue;
                if (Garvora.Camera.Data.Json.Content(Garvora.Camera.Data.Json.Prim(o, "eventId")) is not { } id) continue;
                if (Garvora.Camera.Data.Json.LongOf(o, "fromMs") is not { } from) continue;
                if (Garvora.Camera.Data.Json.LongOf(o, "toMs") is not { } to) continue;
                if (Garvora.Camera.Data.Json.LongOf(o, "expiresAtMs") is not { } exp) continue;
                // On duplicate eventIds in the file, the last entry wins, matching Protect's
                // upsert.
                _windows.RemoveAll(w => w.EventId == id);
                _windows.Add(new Window(id, from, to, exp));
            }
        }
        catch (System.Text.Json.JsonException) { /* unreadable file: ignore */ }
    }

    private void Persist()
    {
        var arr = new System.Text.Json.Nodes.JsonArray();
        foreach (var w in _windows)
            arr.Add(new System.Text.Json.Nodes.JsonObject
            {
                ["eventId"] = w.EventId,
                ["fromMs"] = w.FromMs,
                ["toMs"] = w.ToMs,
                ["expiresAtMs"] = w.ExpiresAtMs,
            });
        Garvora.Camera.Data.AtomicFile.Write(_file, arr.ToJsonString(Garvora.Camera.Data.Json.Compact));
    }
}
