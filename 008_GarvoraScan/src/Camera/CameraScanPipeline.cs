using System.Threading;
using Garvora.Scan.Classify;
using ZXing;

namespace Garvora.Scan.Camera;

/// <summary>
/// The camera as an <see cref="IScanSource"/>: frames arrive through <c>TryProcess</c> (a host's decode
/// loop) or <c>Process</c>, and finished <see cref="ScanEvent"/>s leave through the sink registered with
/// <see cref="IScanSource.Start"/> and through <see cref="Scanned"/>. One emitted code is exactly one event:
/// the module never collapses two barcodes into one. <see cref="DeviceId"/> is stamped onto every emitted event.
/// <para/>
/// Two-layer design: <see cref="CameraFrameLogic"/> is pure (list of raw decodes in → emit decisions and
/// HUD states out, deterministic under a fake clock); this class only adds the decoder, the clock, the
/// synchronous emit, and the reentrancy guard.
/// </summary>
public sealed class CameraScanPipeline : IScanSource
{
    private readonly FrameDecoder _decoder;
    private readonly CameraFrameLogic _logic;
    private readonly Func<long> _clock;
    /// <summary>
    /// OnFrame, ConfirmAll, ClearCollected, Reset and the mode change all run under this lock, so
    /// no frame sees a half-reset state.
    /// </summary>
    private readonly object _gate = new();   // logic state is touched by the decode loop AND the UI thread
    /// <summary>
    /// 1 while a frame is being processed through TryProcess; read and set atomically there.
    /// </summary>
    private int _busy;
    private Action<ScanEvent>? _sink;

    /// <summary>The device whose camera produced these frames; stamped onto every emitted event.</summary>
    public string? DeviceId { get; set; }

    /// <summary>Mirror of the <see cref="IScanSource.Start"/> sink — both fire with the same event.</summary>
    public event Action<ScanEvent>? Scanned;

    public CameraScanPipeline(FrameDecoder? decoder = null, CameraScanMode mode = CameraScanMode.Single, Func<long>? clock = null)
    {
        _decoder = decoder ?? new FrameDecoder();
        _logic = new CameraFrameLogic(mode);
        _clock = clock ?? ScanEvent.NowMs;
    }

    /// <summary>Setting a NEW mode resets the logic's sessions and collection (a half-aimed single or
    /// multi session must not bleed across modes) — setting the SAME mode is a no-op.</summary>
    public CameraScanMode Mode
    {
        get => _logic.Mode;
        set
        {
            lock (_gate)
            {
                // Setting the same mode returns early, so it keeps sessions and any multi batch.
                if (_logic.Mode == value) return;
                _logic.Mode = value;
                _logic.Reset();
            }
        }
    }

    /// <summary>The aim rectangle the logic would use for a frame of that size (for host overlays).</summary>
    public FrameBox AimBox(int frameW, int frameH) => _logic.AimBox(frameW, frameH);

    /// <summary>Decode one frame's luminance and decide. Returns the output for overlay rendering; non-empty
    /// <see cref="FrameOutput.Emit"/> has already been converted to events and pushed through the sinks
    /// synchronously, in order, before this returns.</summary>
    public FrameOutput Process(byte[] luminance, int width, int height, int stride = 0)
    {
        // Every mode but single reads all codes in the frame.
        var codes = _decoder.Decode(luminance, width, height, stride, multi: Mode != CameraScanMode.Single);

        FrameOutput output;
        // Only the logic call holds the lock; decode runs before it and sink calls after it, so a
        // slow sink cannot block another thread's Reset.
        lock (_gate) output = _logic.OnFrame(_clock(), codes, width, height);
        foreach (var code in output.Emit)
            Emit(ToEvent(code, 1));

        return output;
    }

    /// <summary>
    /// Reentrant-safe entry for a host's timer/poll loop: if a frame is still being decoded, the new one
    /// is dropped and <c>null</c> returned — a decode loop must never stack. Returns the output otherwise.
    /// </summary>
    public FrameOutput? TryProcess(byte[] luminance, int width, int height, int stride = 0)
    {
        // Exchange sets the flag and reads the old value in one step, so two callers cannot both
        // get in; the loser gets null and its frame is not processed.
        if (Interlocked.Exchange(ref _busy, 1) == 1) return null;
        try { return Process(luminance, width, height, stride); }
        finally { Volatile.Write(ref _busy, 0); }
    }

    /// <summary>Multi mode: confirm the collected batch — one event per collected code, in first-seen
    /// order. Clears the collection; sessions (and so presence-dedup) continue. Empty if nothing.</summary>
    public IReadOnlyList<ScanEvent> ConfirmAll()
    {
        IReadOnlyList<FrameCode> all;
        lock (_gate) all = _logic.ConfirmAll();
        // Every event in a batch carries the batch size as FrameCount; a frame emit carries 1.
        var events = all.Select(c => ToEvent(c, all.Count)).ToList();
        // Events are built before any sink runs, and the returned list matches exactly what was
        // pushed.
        foreach (var e in events) Emit(e);
        return events;
    }

    /// <summary>Multi mode: discard the collection without emitting anything.</summary>
    public void ClearCollected()
    {
        lock (_gate) _logic.ClearCollected();
    }

    /// <summary>Drop all camera-internal state (sessions, collection) — never events already emitted.
    /// A host calls this when entering a page or opening the camera, so a half-aimed capture or
    /// half-built multi batch cannot bleed in.</summary>
    public void Reset()
    {
        lock (_gate) _logic.Reset();
    }

    /// <inheritdoc />
    public void Start(Action<ScanEvent> sink) => _sink = sink;

    /// <inheritdoc />
    public void Stop() => _sink = null;

    private ScanEvent ToEvent(FrameCode c, int frameCount) => new(
        c.Raw, c.Symbology, ScanSource.Camera, _clock())
    {
        DeviceId = DeviceId,
        Via = "zxing",
        FrameCount = frameCount,
    };

    private void Emit(ScanEvent e)
    {
        // The registered sink runs before the Scanned event, each with the same event instance.
        _sink?.Invoke(e);
        Scanned?.Invoke(e);
    }
}
