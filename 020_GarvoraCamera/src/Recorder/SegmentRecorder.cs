using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Camera.Clips;
using Garvora.Camera.Data;
using Garvora.Device;

namespace Garvora.Camera.Recorder;

/// <summary>
/// Rolling capture of one camera: a loop that writes fixed-length segments into <see cref="SegmentsDir"/>, then before each new segment evicts
/// old ones down to the storage budget. Bytes-of-disk source is the actual files in <see cref="SegmentsDir"/>.
/// </summary>
public sealed class SegmentRecorder
{
    private readonly ICameraDevice _device;
    private readonly CameraRuntime _rt;
    private readonly ClipProtection _protection;
    private readonly Func<long> _segmentDurMs;
    private readonly Func<long> _now;
    private readonly Action<string>? _log;
    private readonly MotionIndex _motionIndex;

    public string SegmentsDir { get; }

    public SegmentRecorder(
        ICameraDevice device, CameraRuntime runtime, string segmentsDir,
        ClipProtection protection, Func<long> segmentDurMs,
        Func<long>? now = null, Action<string>? log = null)
    {
        _device = device;
        _rt = runtime;
        SegmentsDir = segmentsDir;
        _protection = protection;
        _segmentDurMs = segmentDurMs;
        _now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        _log = log;
        Directory.CreateDirectory(segmentsDir);
        _motionIndex = new MotionIndex(segmentsDir);
    }

    /// <summary>The per-segment duration in ms.</summary>
    public static long DurMsFor(int seconds) => seconds * 1000L;

    /// <summary>
    /// Rolling capture: before each segment, evict down to the budget; then start a segment on the device, let it run for
    /// <paramref name="segmentSeconds"/>, stop it, tag it with motion and refresh the bytes used. A failed start is reported and retried
    /// after a short pause. Cancellation stops the running segment and clears the recording state.
    /// </summary>
    public async Task RunAsync(int segmentSeconds, long limitBytes, MotionMode motionMode, bool audio, CancellationToken ct)
    {
        bool? previousHadMotion = null;
        ISegmentRecording? active = null;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Yielding first keeps the loop asynchronous even when the device returns
                // completed tasks, so a caller awaiting RunAsync gets control back before the
                // first eviction pass.
                await Task.Yield();
                // Eviction runs before the new segment starts, while CurrentSegmentStartMs still
                // holds the previous start or null, so the just-finished segment can be evicted
                // here.
                EvictIfNeeded(limitBytes, motionMode);

                long startMs = _now();
                string file = Path.Combine(SegmentsDir, SegmentName.Of(startMs));
                try
                {
                    active = await _device.StartSegmentAsync(file, audio, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    _rt.LastError.Value = "Recording error: " + ex.Message;
                    _log?.Invoke("segment start failed: " + ex.Message);
                    // The pause keeps a device that fails every start from spinning the loop;
                    // cancellation during the pause ends the run through the outer catch.
                    await Task.Delay(500, ct).ConfigureAwait(false);
                    continue;
                }
                // The in-flight start is published before the next eviction reads it, which is
                // what keeps the segment being written out of the eviction list.
                _rt.CurrentSegmentStartMs.Value = startMs;
                _rt.Recording.Value = true;
                _rt.LastError.Value = null;
                // Recomputing now counts the new file at whatever size it has so far; the total is
                // refreshed again after the segment is finalized.
                RecomputeBytesUsed();

                try { await Task.Delay(TimeSpan.FromSeconds(segmentSeconds), ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }

                var rec = active;
                // Clearing active before the stop means the finally block never stops the same
                // recording twice if cancellation arrives afterwards.
                active = null;
                await StopWithTimeout(rec, 5000).ConfigureAwait(false);

                // Tag the segment with whether motion was seen during it. In motion-only mode a still segment that follows a still one is
                // deleted instead of indexed; a failed delete falls back to indexing it, which only errs toward keeping footage.
                previousHadMotion = TagSegmentMotion(file, startMs, motionMode, previousHadMotion);
                RecomputeBytesUsed();
            }
        }
        catch (OperationCanceledException) { /* normal stop */ }
        finally
        {
            // A stop that times out or throws is only logged, so the recording state below is
            // always reset.
            if (active is not null) await StopWithTimeout(active, 3000).ConfigureAwait(false);
            _rt.Recording.Value = false;
            _rt.CurrentSegmentStartMs.Value = null;
        }
    }

    private async Task StopWithTimeout(ISegmentRecording rec, int ms)
    {
        // WaitAsync bounds only the wait; a stop still running after the limit continues in the
        // background and its late fault is not observed here.
        try { await rec.StopAsync().WaitAsync(TimeSpan.FromMilliseconds(ms)).ConfigureAwait(false); }
        catch (Exception ex) { _log?.Invoke("segment finalize: " + ex.Message); }
    }

    /// <summary>All segment files sorted oldest-first, with their on-disk size. Excludes the segment starting at <paramref name="excludeCurrent"/>.</summary>
    public IReadOnlyList<RingArchive.SegFile> ListSegments(long? excludeCurrent = null)
    {
        var list = new List<RingArchive.SegFile>();
        if (!Directory.Exists(SegmentsDir)) return list;
        foreach (FileInfo f in new DirectoryInfo(SegmentsDir).EnumerateFiles())
        {
            long? start = SegmentName.StartMsOf(f.Name);
            // Files whose names SegmentName cannot parse, such as index or temporary files, are
            // ignored and never counted or evicted.
            if (start is null) continue;
            if (excludeCurrent is { } ec && start == ec) continue;
            list.Add(new RingArchive.SegFile(f.Name, SafeLength(f), start.Value));
        }
        return list.OrderBy(x => x.StartMs).ToList();
    }

    private static long SafeLength(FileInfo f)
    {
        // A file removed between enumeration and the size read counts as 0 bytes instead of
        // failing the listing.
        try { return f.Length; } catch (IOException) { return 0; }
    }

    /// <summary>
    /// Tag a just-finalized segment with motion from the device, then either drop it (motion-only mode, no motion, and the previous
    /// segment was still too) or index it. <paramref name="previousHadMotion"/> is the previous segment's tag; the returned value is
    /// this segment's, or null when the device cannot report motion.
    /// </summary>
    private bool? TagSegmentMotion(string file, long startMs, MotionMode mode, bool? previousHadMotion)
    {
        // Returning null resets the previous tag, so after a blind stretch the next still segment
        // is indexed rather than dropped.
        if (!_device.MotionAvailable) return null; // unknown ⇒ not tagged; never drop on a blind device
        bool had = _device.HadMotionBetween(startMs, _now());
        string name = Path.GetFileName(file);
        // Only a second still segment in a row is dropped, so the still segment right after motion
        // is kept. TryDelete is the last test so no delete is tried unless the other three
        // conditions hold.
        if (mode == MotionMode.MotionOnly && !had && previousHadMotion == false && TryDelete(file))
        {
            _motionIndex.Remove(name);
            _log?.Invoke("motion-only: dropped idle segment " + name);
        }
        else _motionIndex.Put(name, had);
        return had;
    }

    /// <summary>
    /// Delete oldest FINISHED segments until the total is under <paramref name="limitBytes"/>. The in-flight segment is always
    /// excluded. The motion index is pruned to the segments on disk; outside the default mode the motion tags (unknown counts as motion)
    /// are passed to the eviction policy, and segments under clip protection are spared.
    /// </summary>
    internal void EvictIfNeeded(long limitBytes, MotionMode mode)
    {
        IReadOnlyList<RingArchive.SegFile> segs = ListSegments(_rt.CurrentSegmentStartMs.Value);
        // Pruning uses the full listing, including the in-flight segment, so its tag survives
        // while eviction still skips the file.
        _motionIndex.Prune(ListSegments(null).Select(static f => f.Name).ToHashSet());
        Func<string, bool>? motionOf =
            mode != default && _device.MotionAvailable ? (n => _motionIndex.Get(n) ?? true) : null;

        Func<RingArchive.SegFile, bool>? isProtected = null;
        if (_protection is { } prot)
        {
            // One clock reading and one duration are taken for the whole pass so every segment is
            // judged against the same moment.
            long nowMs = _now();
            long dur = _segmentDurMs();
            isProtected = f => prot.IsProtected(f.StartMs, dur, nowMs);
        }

        foreach (string name in RingArchive.SegmentsToEvict(segs, limitBytes, motionOf, isProtected))
        {
            if (TryDelete(Path.Combine(SegmentsDir, name)))
            {
                _motionIndex.Remove(name);
                _log?.Invoke("evicted " + name);
            }
        }
    }

    private static bool TryDelete(string file)
    {
        try
        {
            File.Delete(file);
            // Success is confirmed by checking the file is gone, so callers remove a segment's
            // motion tag only when the file really went away.
            return !File.Exists(file);
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>Refresh <see cref="CameraRuntime.BytesUsed"/> from the actual files on disk — the single source of truth.</summary>
    public void RecomputeBytesUsed() => _rt.BytesUsed.Value = ListSegments().Sum(f => f.Bytes);

    public string RecordingsJson() => RecordingsCodec.Build(
        ListSegments().Select(s => new RecordingsCodec.OnDisk(s.Name, s.StartMs, s.Bytes)),
        _rt.Recording.Value, _segmentDurMs(), _now());
}
