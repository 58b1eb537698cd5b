using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Camera.Data;

namespace Garvora.Camera.Recorder;

/// <summary>
/// The live JPEG feed (spec_cameraPipeline §5.1). MJPEG multipart cannot use one shared
/// ResponseStream — every viewer keeps its own HttpResponse object (F1); the producer-
/// consumer bridge that decouples ffmpeg output from per-viewer wire speed is this class.
/// Per viewer: a single-slot buffer (drop oldest, never queue — a late viewer must not be
/// fed stale frames) plus a dedicated writer thread. The producer never blocks on a slow or
/// dead client.
/// </summary>
public sealed class MjpegFrameBus
{
    private readonly object _gate = new();
    /// <summary>
    /// Null until the first Publish, and set back to null by Clear, so AwaitFrame keeps waiting
    /// while no frame is held.
    /// </summary>
    private byte[]? _latest;
    private int _seq;
    private int _viewers;

    public int ViewerCount => Volatile.Read(ref _viewers);

    /// <summary>Opens a per-viewer slot and returns the new viewer count (the recorder's
    /// engine thread watches it to bring the sub-stream up only while at least one LAN
    /// viewer is actively watching — see CaptureProcess's live-sub gate).</summary>
    public int AddViewer() => Interlocked.Increment(ref _viewers);

    /// <summary>Closes a per-viewer slot and returns the new count, floored at zero.</summary>
    public int RemoveViewer()
    {
        // The decrement happens first, so a RemoveViewer with no matching AddViewer reaches -1 for
        // a moment. The Exchange below resets it, but a concurrent AddViewer in that window can be
        // overwritten.
        var now = Interlocked.Decrement(ref _viewers);
        if (now <= 0)
        {
            Interlocked.Exchange(ref _viewers, 0);
            return 0;
        }

        return now;
    }

    /// <summary>Overwrites the single slot with the new complete JPEG frame. The
    /// monotonically increasing seq lets the slower side tell server wakeups (each result
    /// is recorded, F2) from actual frame boundaries (the bandwidth unit).</summary>
    public void Publish(byte[] jpeg)
    {
        lock (_gate)
        {
            _latest = jpeg;
            // The seq goes up on every publish, so a viewer passing back the seq it last got skips
            // repeats. Overflow past int.MaxValue is unchecked and would wrap negative.
            _seq++;
            Monitor.PulseAll(_gate);
        }
    }

    /// <summary>
    /// Blocks until a frame newer than <paramref name="afterSeq"/> has been published, or the
    /// timeout elapses, in which case it returns null so the caller can probe the viewer
    /// connection — a half-dead client must not hold a writer thread forever (bounded
    /// disconnect detection).
    /// </summary>
    public (byte[] Frame, int Seq)? AwaitFrame(int afterSeq, long timeoutMs)
    {
        // A zero or negative timeout returns null at once when no newer frame is held, and never
        // waits.
        var deadline = Environment.TickCount64 + timeoutMs;
        lock (_gate)
        {
            // Both conditions are needed: after Clear the seq may already be newer than afterSeq,
            // but there is no frame to hand out.
            while (_seq <= afterSeq || _latest is null)
            {
                var remaining = deadline - Environment.TickCount64;
                if (remaining <= 0)
                {
                    return null;
                }

                // Wait takes an int of milliseconds, so a long timeout is clamped. The loop
                // re-checks the deadline because a pulse may wake it before a newer frame exists.
                Monitor.Wait(_gate, (int)Math.Min(remaining, int.MaxValue));
            }

            return (_latest, _seq);
        }
    }

    /// <summary>Drops the held frame — called when ffmpeg dies so viewers waiting for the
    /// next heartbeat block instead of re-serving a frozen image.</summary>
    public void Clear()
    {
        lock (_gate)
        {
            _latest = null;
        }
    }
}

/// <summary>
/// The MOTION_DETECTION metric (spec_cameraPipeline §5.2) — computed IN the recorder
/// process, never behind ffmpeg's stdio (F3). The sibling does no frame work. Dual purpose:
/// alarm signal AND the out-of-band keep-useful marker stamped into the ring archive.
/// Thresholds here are recorder defaults.
/// </summary>
public sealed class MotionDetector
{
    /// <summary>The 12 rows × 16 columns internal frame-stats grid (F3).</summary>
    public const int GridColumns = 16;
    public const int GridRows = 12;

    private readonly object _gate = new();
    private readonly float _cellDeltaThreshold;
    private readonly float _frameMotionFraction;
    private readonly long _holdMs;
    private readonly long _retentionMs;
    private readonly List<long> _motion = [];
    private float[]? _previous;
    private long? _last;

    public MotionDetector(
        float cellDeltaThreshold = 12f,
        float frameMotionFraction = 0.02f,
        long holdMs = 5_000,
        long retentionMs = 600_000)
    {
        _cellDeltaThreshold = cellDeltaThreshold;
        _frameMotionFraction = frameMotionFraction;
        _holdMs = holdMs;
        _retentionMs = retentionMs;
    }

    /// <summary>Submits one 12×16 grid of mean luma values for an observation frame and
    /// returns whether this frame registered motion. The first grid only seeds.</summary>
    public bool Submit(float[] grid, long nowMs)
    {
        lock (_gate)
        {
            var previous = _previous;
            // The grid is stored as a copy before any checks, so a mismatched or empty grid still
            // becomes the baseline for the next call.
            _previous = (float[])grid.Clone();
            // A change in grid length re-seeds rather than comparing cells that don't line up, and
            // an empty grid avoids dividing by zero.
            if (previous is null || previous.Length != grid.Length || grid.Length == 0)
            {
                return false;
            }

            var changed = 0;
            for (var i = 0; i < grid.Length; i++)
            {
                if (Math.Abs(grid[i] - previous[i]) > _cellDeltaThreshold)
                {
                    changed++;
                }
            }

            // The comparison is strict. With 192 cells and 0.02, 3 changed cells give 0.0156 (no
            // motion) and 4 give 0.0208 (motion).
            var motion = (float)changed / grid.Length > _frameMotionFraction;
            if (motion)
            {
                _motion.Add(nowMs);
                _last = nowMs;
                // Stamps are kept for retention plus hold, so HadMotionBetween still sees an event
                // whose hold window reaches into the retained range.
                var keepFrom = nowMs - _retentionMs - _holdMs;
                // Stamps are added in call order, so checking the first one avoids a full
                // RemoveAll scan unless something has aged out. This assumes nowMs does not go
                // backwards.
                if (_motion.Count > 0 && _motion[0] < keepFrom)
                {
                    _motion.RemoveAll(t => t < keepFrom);
                }
            }

            return motion;
        }
    }

    /// <summary>Frame capture time of the most recent motion event, or null if none yet.</summary>
    public long? LastMotionMs()
    {
        lock (_gate)
        {
            return _last;
        }
    }

    /// <summary>True when any motion event is stamped within the hold-padded interval.</summary>
    public bool HadMotionBetween(long fromMs, long toMs)
    {
        lock (_gate)
        {
            // Each stamp counts as motion for holdMs afterwards. With a 5 000 ms hold, a stamp at
            // 1 000 matches a query starting at 6 000 but not one starting at 6 001.
            return _motion.Any(t => t <= toMs && t + _holdMs >= fromMs);
        }
    }

    /// <summary>
    /// The internal frame-stats grid: the observation frame's luma plane parsed into
    /// 12 rows × 16 columns of mean luma. Pixels are sampled every
    /// <paramref name="step"/> pixels — enough resolution for the 2% motion-area alarm,
    /// cheap enough for a 1 fps observation stream.
    /// </summary>
    public static float[] LumaGrid(ReadOnlySpan<byte> luma, int width, int height, int stride,
        int cols = GridColumns, int rows = GridRows, int step = 4)
    {
        var grid = new float[cols * rows];
        var counts = new int[cols * rows];
        for (var y = 0; y < height; y += step)
        {
            // Scaling as y*rows/height maps pixels evenly onto rows, e.g. height 480 gives 40
            // pixel rows per grid row. The Min guards against rounding at the edge.
            var row = Math.Min(y * rows / height, rows - 1);
            var rowOffset = y * stride;
            for (var x = 0; x < width; x += step)
            {
                var col = Math.Min(x * cols / width, cols - 1);
                var cell = row * cols + col;
                // The caller must supply at least (height-1)*stride+width bytes, or the span
                // indexer throws.
                grid[cell] += luma[rowOffset + x];
                counts[cell]++;
            }
        }

        for (var i = 0; i < grid.Length; i++)
        {
            // When the image is smaller than the grid times step, some cells get no samples and
            // stay at 0 rather than dividing by zero.
            if (counts[i] > 0)
            {
                grid[i] /= counts[i];
            }
        }

        return grid;
    }
}

/// <summary>
/// The out-of-band per-file motion index — <c>motion-index.json</c> (spec_cameraPipeline
/// §5.3): a small keyed file the playback backend consults in O(1) per file, distinct from
/// the MOTION_DETECTION signal section. Every change is written back atomically.
/// </summary>
public sealed class MotionIndex
{
    private const string FileName = "motion-index.json";

    private readonly object _gate = new();
    private readonly Dictionary<string, bool> _map = new();
    private readonly string _file;

    public MotionIndex(string dir)
    {
        Directory.CreateDirectory(dir);
        _file = Path.Combine(dir, FileName);
        // A missing or unparsable file is taken as an empty index. Entries that are not boolean
        // are skipped.
        var root = Json.ParseObject(AtomicFile.Read(_file));
        if (root is not null)
        {
            foreach (var (key, value) in root)
            {
                if (value is JsonValue jv && jv.GetValueKind() is JsonValueKind.True or JsonValueKind.False)
                {
                    _map[key] = jv.GetValueKind() == JsonValueKind.True;
                }
            }
        }
    }

    /// <summary>True/false when the file has an index entry, null when it does not.</summary>
    public bool? Get(string name)
    {
        lock (_gate)
        {
            return _map.TryGetValue(name, out var hit) ? hit : null;
        }
    }

    public void Put(string name, bool hasMotion)
    {
        lock (_gate)
        {
            // An unchanged value returns early, so the file is not rewritten on every segment.
            if (_map.TryGetValue(name, out var existing) && existing == hasMotion)
            {
                return;
            }

            _map[name] = hasMotion;
            Persist();
        }
    }

    public void Remove(string name)
    {
        lock (_gate)
        {
            if (_map.Remove(name))
            {
                Persist();
            }
        }
    }

    /// <summary>Drops entries whose segment no longer exists in the ring. The playback
    /// backend ignores unknown files, so stale entries are harmless — but the index must
    /// not grow without bound across months of 10-minute segments.</summary>
    public void Prune(ISet<string> existing)
    {
        lock (_gate)
        {
            var stale = _map.Keys.Where(k => !existing.Contains(k)).ToList();
            if (stale.Count == 0)
            {
                return;
            }

            foreach (var k in stale)
            {
                _map.Remove(k);
            }

            Persist();
        }
    }

    /// <summary>
    /// Callers must hold _gate. The whole map is rewritten on every change.
    /// </summary>
    private void Persist()
    {
        var root = new JsonObject();
        foreach (var (k, v) in _map)
        {
            root[k] = v;
        }

        AtomicFile.Write(_file, root.ToJsonString(Json.Compact));
    }
}

/// <summary>
/// The ring archive's storage-budget arithmetic (spec_cameraPipeline §5.4) — pure, so the
/// "oldest-first over non-useful, then protected" eviction order is testable without a disk.
/// Keep-useful protects a marked file from eviction LONGER but never past the total cap —
/// silent storage overflow is the one failure this whole design refuses.
/// </summary>
public static class RingArchive
{
    public sealed record SegFile(string Name, long Bytes, long StartMs);

    /// <param name="limitBytes">A negative limit selects every file for eviction.</param>
    public static IReadOnlyList<string> SegmentsToEvict(
        IReadOnlyList<SegFile> files,
        long limitBytes,
        Func<string, bool>? hasMotion = null,
        Func<SegFile, bool>? isProtected = null)
    {
        // The negative case returns names in input order, not oldest first.
        if (limitBytes < 0)
        {
            return files.Select(f => f.Name).ToList();
        }

        var total = files.Sum(f => f.Bytes);
        if (total <= limitBytes)
        {
            return [];
        }

        var oldestFirst = files.OrderBy(f => f.StartMs).ToList();
        // The two ordering passes are stable, so the result is: non-motion files oldest first,
        // then motion files, each with unprotected before protected. Protection ranks above the
        // motion flag.
        var available = hasMotion is null
            ? oldestFirst
            : [.. oldestFirst.Where(f => !hasMotion(f.Name)), .. oldestFirst.Where(f => hasMotion(f.Name))];
        var candidates = isProtected is null
            ? available
            : [.. available.Where(f => !isProtected(f)), .. available.Where(isProtected)];

        var removed = new List<string>();
        foreach (var file in candidates)
        {
            // Whole files are removed until the total fits, even protected ones, so the cap always
            // wins. One large file can leave the total well under the limit.
            if (total <= limitBytes)
            {
                break;
            }

            removed.Add(file.Name);
            total -= file.Bytes;
        }

        return removed;
    }
}

/// <summary>
/// The ring-segment filename contract between the recorder's rotation logic and the
/// playback listing: fixed pattern, no path separators, no traversal, nothing else
/// accepted. The name carries the segment's START time so category and start read
/// together without opening the file.
/// </summary>
public static partial class SegmentName
{
    [System.Text.RegularExpressions.GeneratedRegex("^seg_(\\d+)\\.mp4$")]
    private static partial System.Text.RegularExpressions.Regex Pattern();

    public static string Of(long startEpochMs) => $"seg_{startEpochMs}.mp4";

    /// <summary>
    /// \d also matches non-ASCII Unicode digits, so the ASCII check keeps those out. $ matches
    /// before a trailing newline, which the newline check rejects.
    /// </summary>
    public static bool IsValid(string name) =>
        Pattern().IsMatch(name) && name.All(char.IsAscii) && !name.Contains('\n');

    public static long? StartMsOf(string name)
    {
        if (!IsValid(name))
        {
            return null;
        }

        // Digit runs too large for a long match the pattern but give null here.
        return long.TryParse(Pattern().Match(name).Groups[1].Value, out var ms) ? ms : null;
    }
}

/// <summary>The retry ladder shared by both recorder operations (spec_cameraPipeline §4.2):
/// 3 s → 10 s → 30 s → 60 s → 5 min (cap).</summary>
public static class RetryBackoff
{
    private static readonly long[] LadderMs = [3_000, 10_000, 30_000, 60_000, 300_000];

    public static long DelayForAttempt(int attempt)
    {
        // Negative attempts use the first step, and attempts from 4 up stay at the 300 000 ms cap.
        var index = Math.Max(attempt, 0);
        return LadderMs[index >= LadderMs.Length ? LadderMs.Length - 1 : index];
    }
}
