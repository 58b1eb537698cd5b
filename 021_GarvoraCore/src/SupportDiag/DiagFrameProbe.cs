/*
 * Measures how often a frame callback fires over a bounded time. It attaches a counting callback,
 * waits, detaches the callback, and reports the frame count, frames per second, the longest gap
 * between consecutive frames and the elapsed time. It also writes the result to the diagnostics
 * journal along with the caller's reason. The callback may run on another thread from the final
 * read, so both take the same lock on the shared counters.
 */
namespace Garvora.Core.SupportDiag;

/// <summary>Bir kare probunun sayımları: frames/fps/maxGapMs/durationMs.</summary>
public sealed record DiagFrameStats(int Frames, double Fps, double MaxGapMs, double DurationMs)
{
    /// <summary>Tek satırlık <c>key=value</c> özeti.</summary>
    public string Summary() =>
        string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"frames={Frames} fps={Fps:0.#} maxGapMs={MaxGapMs:0.#} ms={DurationMs:0}");
}

/// <summary>Belirli bir süre boyunca kare geri çağrılarını sayan prob.</summary>
public static class DiagFrameProbe
{
    public static readonly TimeSpan MinDuration = TimeSpan.FromMilliseconds(200);
    public static readonly TimeSpan MaxDuration = TimeSpan.FromSeconds(5);

    public static async Task<DiagFrameStats> RunAsync(
        Action<Action> attach,
        Action<Action> detach,
        TimeSpan duration,
        string why,
        TimeProvider? time = null,
        CancellationToken ct = default)
    {
        var tp = time ?? TimeProvider.System;
        // The wait is clamped to 200 ms–5 s, e.g. 50 ms runs for 200 ms and 10 s runs for 5 s.
        var active = duration < MinDuration ? MinDuration : duration > MaxDuration ? MaxDuration : duration;
        var gate = new Lock();
        var frames = 0;
        long? last = null;
        double maxGap = 0;
        var start = tp.GetTimestamp();
        var attached = false;
        Action onFrame = () =>
        {
            var now = tp.GetTimestamp();
            lock (gate)
            {
                // The first frame only sets the baseline, so gaps are measured from the second
                // frame on.
                if (last is { } previous) maxGap = Math.Max(maxGap, tp.GetElapsedTime(previous, now).TotalMilliseconds);
                last = now;
                frames++;
            }
        };
        try
        {
            attach(onFrame);
            // This is set only after attach returns, so an attach that throws skips detach and its
            // exception propagates.
            attached = true;
            // Cancellation ends the wait early but still returns stats for the time actually
            // elapsed.
            await Task.Delay(active, tp, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            if (attached)
            {
                try
                {
                    // Detach errors are swallowed so the collected stats are still reported.
                    detach(onFrame);
                }
                catch (Exception)
                {
                }
            }
        }

        // Timed from start, which was read before attach, so the attach and detach calls count
        // toward the duration.
        var ms = tp.GetElapsedTime(start).TotalMilliseconds;
        DiagFrameStats result;
        lock (gate)
        {
            result = new DiagFrameStats(
                frames,
                ms > 0 ? Math.Round(frames * 1000 / ms, 1) : 0,
                Math.Round(maxGap, 1),
                Math.Round(ms));
        }
        DiagJournal.Info(
            "ui",
            "frame probe " + result.Summary(),
            new Dictionary<string, object?>
            {
                ["why"] = why,
                ["frames"] = result.Frames,
                ["fps"] = result.Fps,
                ["maxGapMs"] = result.MaxGapMs
            });
        return result;
    }
}
