using System.Text.Json.Nodes;
using Garvora.Camera.Data;
using Garvora.Camera.Recorder;

namespace Garvora.Camera.Clips;

// Drains the clip queue: for each due event, cuts the window out of the
// archived segments, uploads it to the viewer, drops the archive protection,
// and moves the event on (done after a confirmed upload, failed when the
// uploader says retrying can't help, otherwise handed back to the queue,
// which decides between retry and failed).
//
// One tick runs per poll.
public sealed class ClipWorker
{
    /// <summary>
    /// Fifteen seconds between ticks; RunAsync takes another interval, and tests can call Tick
    /// directly.
    /// </summary>
    public const long PollMs = 15000L;

    // The cut step, injected for tests: (segmentsDir, plan, outFile) -> cut ok.
    public delegate bool Cutter(string segmentsDir, IReadOnlyList<ClipPlan.Part> parts, string outFile);

    // Upload step, injected for tests: (file, url, headers) -> result.
    public delegate ClipUploader.Result Uploader(
        string file, string url, IReadOnlyDictionary<string, string> headers);

    // Injected (tests): the cut, the HTTP upload, the wall clock (UTC
    // epoch ms), the log sink, and the fallback segment length (configured
    // segment seconds) for archives whose filename has no duration stamp.
    private readonly string _segmentsDir;
    private readonly string _clipsDir;
    private readonly ClipQueue _queue;
    private readonly ClipProtection _protection;
    private readonly Func<long> _defaultSegmentDurMs;
    private readonly Cutter _cut;
    private readonly Uploader _upload;
    private readonly Func<long> _now;
    private readonly Action<string>? _log;

    public ClipWorker(string segmentsDir, string clipsDir, ClipQueue queue,
        ClipProtection protection, Func<long> defaultSegmentDurMs,
        Cutter cut, Uploader? upload = null, Func<long>? now = null, Action<string>? log = null)
    {
        _segmentsDir = segmentsDir;
        _clipsDir = clipsDir;
        _queue = queue;
        _protection = protection;
        _defaultSegmentDurMs = defaultSegmentDurMs;
        _cut = cut;
        _upload = upload ?? ClipUploader.Upload;
        _now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        _log = log;
        // The directory exists before the first tick, so the cut can write its output file without
        // checking.
        Directory.CreateDirectory(clipsDir);
    }

    // Endless loop for the foreground service; cancel the token to stop.
    public async Task RunAsync(CancellationToken ct, long pollMs = PollMs)
    {
        while (!ct.IsCancellationRequested)
        {
            // Tick runs on the thread pool so the synchronous cut and upload never block the
            // caller's context; an exception from one tick is logged and the loop goes on.
            try { await Task.Run(Tick, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { _log?.Invoke("clip worker tick failed: " + ex.Message); }
            // The delay follows every tick, failed or not, so a tick that keeps throwing still
            // waits a full poll before the next try.
            try { await Task.Delay(TimeSpan.FromMilliseconds(pollMs), ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    // One pass over the due jobs.
    public void Tick()
    {
        long now = _now();
        foreach (ClipQueue.Job job in _queue.Due(now))
        {
            string clipFile = Path.Combine(_clipsDir, job.EventId + ".mp4");
            var built = new FileInfo(clipFile);
            // A non-empty clip left by an earlier tick whose upload failed is reused, so a retry
            // only uploads again without cutting again.
            if (!built.Exists || built.Length <= 0)
            {
                IReadOnlyList<ClipPlan.Part> parts =
                    ClipPlan.Plan(ListSegments(), job.FromMs, job.ToMs);
                if (parts.Count == 0)
                {
                    // The window's footage is gone for good (evicted, or never
                    // recorded): retrying can't help, so fail terminally now.
                    _queue.FailTerminal(job.EventId, "no footage in window", now);
                    Finish(job.EventId, clipFile);
                    _log?.Invoke("clip " + job.EventId + ": no footage for window");
                    continue;
                }
                bool ok;
                // A throwing cutter counts as a failed cut, so one bad job cannot stop the others
                // in the same pass.
                try { ok = _cut(_segmentsDir, parts, clipFile); }
                catch (Exception) { ok = false; }
                if (!ok)
                {
                    // The queue decides between retry and failed; protection is released only
                    // when it answers Failed, and any partial output is removed either way.
                    try { File.Delete(clipFile); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                    if (_queue.Fail(job.EventId, "cut failed", now) == ClipQueue.State.Failed)
                        Finish(job.EventId, clipFile);
                    continue;
                }
            }
            ClipUploader.Result r;
            try { r = _upload(clipFile, job.UploadUrl, job.UploadHeaders); }
            catch (Exception ex) { r = new ClipUploader.Result(false, 0, string.IsNullOrEmpty(ex.Message) ? "upload error" : ex.Message, true); }
            if (r.Ok)
            {
                _queue.MarkDone(job.EventId, now);
                Finish(job.EventId, clipFile);
                _log?.Invoke("clip " + job.EventId + " uploaded");
            }
            else if (!r.Retryable)
            {
                // The uploader's word that trying again can't help (a refused or bad URL, an empty
                // clip) ends the job at once.
                _queue.FailTerminal(job.EventId, r.Error ?? "upload refused", now);
                Finish(job.EventId, clipFile);
            }
            else if (_queue.Fail(job.EventId, r.Error ?? "upload failed", now) == ClipQueue.State.Failed)
            {
                Finish(job.EventId, clipFile);
            }
        }
    }

    // A job reached done or failed: the archived segments it needed may be
    // evicted again (protection released) and the temp clip file is spent.
    private void Finish(string eventId, string clipFile)
    {
        _protection.Release(eventId);
        // A missing file is no error for File.Delete; a locked or forbidden one is ignored,
        // because the job has already settled.
        try { File.Delete(clipFile); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    // Archived segments by start time, durations from the filename with the
    // configured segment length as fallback.
    private IReadOnlyList<ClipPlan.Segment> ListSegments()
    {
        var starts = new List<(string name, long startMs)>();
        if (Directory.Exists(_segmentsDir))
        {
            foreach (string f in Directory.EnumerateFiles(_segmentsDir))
            {
                string name = Path.GetFileName(f);
                // Files whose names carry no start time are left out of the plan.
                if (SegmentName.StartMsOf(name) is { } start) starts.Add((name, start));
            }
        }
        // The fallback is read on each listing, so a changed segment length applies from the next
        // tick.
        return ClipPlan.SegmentsWithDurations(starts, _defaultSegmentDurMs());
    }
}
