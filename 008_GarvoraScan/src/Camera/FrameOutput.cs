using Garvora.Scan.Classify;

namespace Garvora.Scan.Camera;

/// <summary>Everything one frame produced: new codes to emit, the HUD state of every code held,
/// and — in multi mode — the accumulated list. <see cref="Emit"/> is empty unless something was
/// confirmed THIS frame; the pipeline turns each item into one <see cref="ScanEvent"/>.</summary>
public sealed record FrameOutput(IReadOnlyList<FrameCode> Emit, IReadOnlyList<OverlayCode> Overlay, IReadOnlyList<FrameCode> Collected);

/// <summary>
/// The deterministic heart of the camera pipeline: per-frame decode results in, emit/overlay decisions out.
/// <para/>
/// Re-emit of the SAME code is keyed on presence, not a timer: if a code stays absent for
/// <c>absenceMs</c> we consider it gone (the operator moved the frame or lowered the camera) and the
/// next sighting counts as a fresh session. No wall-clock times in the scan path.
/// </summary>
public sealed class CameraFrameLogic
{
    /// <summary>
    /// A session whose last sighting is more than this many ticks old is treated as gone, so the
    /// next sighting of the same raw starts a fresh session and may emit again.
    /// </summary>
    private readonly long absenceMs;
    /// <summary>
    /// Only sessions sighted within this many ticks appear in the overlay; it is shorter than the
    /// absence window, so a code can drop off the HUD while its session still blocks a re-emit.
    /// </summary>
    private readonly long overlayHoldMs;
    /// <summary>
    /// Share of each frame side taken by the centred aim box; 0.6 on a 1000x500 frame gives a
    /// 600x300 box.
    /// </summary>
    private readonly float aimFraction;

    /// <summary>One open session per raw code, stamped with the tick of its last sighting.</summary>
    private sealed class Seen
    {
        /// <summary>
        /// Tick of the latest sighting, compared against both the absence and overlay windows.
        /// </summary>
        public long At;
        public FrameBox Box;
        /// <summary>
        /// Set once per session; only a new session, created after absence, clears it.
        /// </summary>
        public bool Emitted;

        public Seen(long at, FrameBox box)
        {
            At = at;
            Box = box;
        }
    }

    /// <summary>
    /// Ordinal comparison because raw payloads may carry control characters such as GS, and culture
    /// rules must not merge two payloads.
    /// </summary>
    private readonly Dictionary<string, Seen> _seen = new(StringComparer.Ordinal);
    /// <summary>
    /// Keeps first-seen order for the overlay, which a dictionary does not promise.
    /// </summary>
    private readonly List<string> _seenOrder = [];

    private readonly Dictionary<string, FrameCode> _collected = new(StringComparer.Ordinal);
    /// <summary>
    /// Keeps the batch in first-seen order for the collected list and for confirm.
    /// </summary>
    private readonly List<string> _collectedOrder = [];

    /// <summary>Peak same-frame copies per distinct raw (multi mode) — restored on <see cref="ConfirmAll"/>.</summary>
    private readonly Dictionary<string, int> _peak = new(StringComparer.Ordinal);

    public CameraFrameLogic(
        CameraScanMode mode = CameraScanMode.Single,
        long absenceMs = 1200,
        long overlayHoldMs = 250,
        float aimFraction = 0.6f)
    {
        this.absenceMs = absenceMs;
        this.overlayHoldMs = overlayHoldMs;
        this.aimFraction = aimFraction;
        Mode = mode;
    }

    public CameraScanMode Mode { get; set; }

    /// <summary>Decide one frame. <paramref name="now"/> is the clock tick — order only.</summary>
    public FrameOutput OnFrame(long now, IReadOnlyList<FrameCode> codes, int frameW, int frameH)
    {
        var emit = new List<FrameCode>();
        var aim = AimBox(frameW, frameH);

        // Multi mode tracks how many of each code appear in a SINGLE frame: the same payload
        // can be printed on several boxes, and the operator who counts boxes must see the
        // truth. The peak same-frame count is what gets restored on confirm — the real,
        // simultaneous number.
        if (Mode == CameraScanMode.Multi)
        {
            // Empty raws are skipped here as in the main loop, so they never gain a peak count.
            // Two copies in one frame and three in the next leave a peak of 3, not a sum of 5.
            foreach (var g in codes.Where(c => c.Raw.Length > 0).GroupBy(c => c.Raw, StringComparer.Ordinal))
                _peak[g.Key] = Math.Max(_peak.GetValueOrDefault(g.Key), g.Count());
        }

        foreach (var code in codes)
        {
            if (code.Raw.Length == 0) continue;

            // A sighting revives (or restarts) an absent session.
            if (!_seen.TryGetValue(code.Raw, out var s) || now - s.At > absenceMs)
            {
                s = new Seen(now, code.Box);
                // The order list is touched only for a raw with no entry, so a replaced session
                // keeps its first-seen position and is never listed twice.
                if (!_seen.ContainsKey(code.Raw)) _seenOrder.Add(code.Raw);
                _seen[code.Raw] = s;
            }
            else
            {
                s.At = now;
                s.Box = code.Box;
            }

            switch (Mode)
            {
                case CameraScanMode.Single:
                    // One emit per session, and only when centered in the aim area — a code
                    // sliding past the edge doesn't fire.
                    if (s.Emitted || !InAim(code.Box, aim)) break;
                    s.Emitted = true;
                    emit.Add(code);
                    break;

                case CameraScanMode.Continuous:
                    // First reading of a session emits regardless of centering; the session
                    // closes on absence, so the next sighting is a new one.
                    if (s.Emitted) break;
                    s.Emitted = true;
                    emit.Add(code);
                    break;

                case CameraScanMode.Multi:
                    // Multi mode collects silently — the list IS the feedback — and the camera
                    // keeps scanning. Dedup by raw: each distinct code counts once.
                    if (_collected.TryAdd(code.Raw, code))
                        _collectedOrder.Add(code.Raw);
                    break;
            }
        }

        // Prune sessions that have been absent past the window.
        foreach (var raw in _seenOrder.Where(r => now - _seen[r].At > absenceMs).ToList())
        {
            _seen.Remove(raw);
            _seenOrder.Remove(raw);
        }

        // HUD overlay: every session seen within the hold window, in first-seen order.
        var overlay = new List<OverlayCode>();
        foreach (var raw in _seenOrder)
        {
            var s = _seen[raw];
            // Pruning above used absenceMs; this narrower filter only hides a session from the HUD
            // and does not end it.
            if (now - s.At > overlayHoldMs) continue;

            // The arms are checked in order: multi mode always shows Collected, and an emitted
            // code shows Emitted even after it leaves the aim box.
            var state = Mode switch
            {
                _ when Mode == CameraScanMode.Multi => OverlayState.Collected,
                _ when s.Emitted => OverlayState.Emitted,
                _ when Mode == CameraScanMode.Single && !InAim(s.Box, aim) => OverlayState.OutOfAim,
                _ => OverlayState.Seen,
            };
            overlay.Add(new OverlayCode(raw, s.Box, state));
        }

        return new FrameOutput(emit, overlay, CollectedWithCopies());
    }

    /// <summary>The distinct collected codes, each repeated to its peak count in a single frame.</summary>
    private List<FrameCode> CollectedWithCopies() =>
        _collectedOrder
            .SelectMany(raw => Enumerable.Repeat(_collected[raw], Math.Max(1, _peak.GetValueOrDefault(raw, 1))))
            .ToList();

    /// <summary>Confirm the multi-mode batch: return the collected codes (restored to their peak
    /// same-frame counts) and clear. The caller emits one event per code. Empty if nothing was collected.</summary>
    public IReadOnlyList<FrameCode> ConfirmAll()
    {
        var all = CollectedWithCopies();
        // Copies are built before clearing, because clearing also empties the peak counts.
        ClearCollected();
        return all;
    }

    /// <summary>Clear the multi-mode collection (batch confirmed or aborted) without touching sessions.</summary>
    public void ClearCollected()
    {
        _collected.Clear();
        _collectedOrder.Clear();
        // Peaks reset with the collection, so the next batch counts from zero.
        _peak.Clear();
    }

    /// <summary>Drop every session and the collection. State only.</summary>
    public void Reset()
    {
        _seen.Clear();
        _seenOrder.Clear();
        ClearCollected();
    }

    /// <summary>The central aim rectangle for a frame of the given size.</summary>
    public FrameBox AimBox(int frameW, int frameH)
    {
        float w = frameW * aimFraction;
        float h = frameH * aimFraction;
        // Each margin is half the leftover; for a 1000-wide frame at 0.6 the box spans 200 to 800.
        float left = (frameW - w) / 2;
        float top = (frameH - h) / 2;
        return new FrameBox(left, top, left + w, top + h);
    }

    private static bool InAim(FrameBox b, FrameBox aim) =>
        aim.Right <= aim.Left ||   // degenerate aim → never gate
        (b.Cx >= aim.Left && b.Cx <= aim.Right && b.Cy >= aim.Top && b.Cy <= aim.Bottom);
}
