using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Garvora.Scan;
using Garvora.Scan.Classify;
using Garvora.Scan.Hid;

namespace Garvora.Scan.Windows.Hid;

/// <summary>
/// Keyboard-wedge observer on a WPF UI element's input stream: the porcelain over
/// <see cref="HidScanSession"/> (key taxonomy, monotonic clock off the key timestamps,
/// idle flush).
/// <para>
/// Keys the session consumes are marked <see cref="RoutedEventArgs.Handled"/>;
/// <see cref="CaptureMode"/> decides whether the session captures at all.
/// </para>
/// <para>
/// Each assembled scan goes to the sink passed to <see cref="Start(Action{ScanEvent})"/> and to
/// <see cref="Scanned"/>. By default the scan is stripped from the focused text box once emitted.
/// </para>
/// <para>
/// Focus-aware capture in <see cref="HidCaptureMode.Auto"/>: the session captures only
/// while no text editing field has focus.
/// </para>
/// </summary>
public sealed class WpfHidScanReceiver : IScanSource
{
    private readonly UIElement _root;
    private readonly Func<long> _wallClock;
    private readonly DispatcherTimer _idle;
    private Action<ScanEvent>? _sink;
    private int? _lastStamp;
    private long _mono;

    /// <summary>Remove a captured scan from the focused text box (default true).</summary>
    public bool StripScanFromField { get; set; } = true;

    /// <param name="root">
    /// Element the handlers attach to. Keyboard focus is not required — the wedge is
    /// keyboard-wide — but the element must be part of the visual tree. In practice the
    /// window or its root panel.
    /// </param>
    public WpfHidScanReceiver(UIElement root, HidScanConfig? config = null, Func<long>? wallClock = null)
    {
        // Keyboard handlers and the idle timer hang off this element, so it must not be null.
        _root = root ?? throw new ArgumentNullException(nameof(root));
        _wallClock = wallClock ?? ScanEvent.NowMs;
        Session = new HidScanSession(config);
        // Input priority keeps the idle tick queued behind pending keystrokes instead of jumping
        // ahead of them.
        _idle = new DispatcherTimer(DispatcherPriority.Input, root.Dispatcher);
        _idle.Tick += OnIdle;
    }

    /// <summary>The underlying core session (taxonomy, timing, telemetry).</summary>
    public HidScanSession Session { get; }

    /// <summary>Capture policy.</summary>
    public HidCaptureMode CaptureMode { get; set; }

    /// <summary>See <see cref="ScanEvent.DeviceId"/>.</summary>
    public string? DeviceId { get; set; }

    /// <summary>Raised for every emitted scan, after the sink.</summary>
    public event Action<ScanEvent>? Scanned;

    /// <inheritdoc/>
    public bool IsRunning => _sink is not null;

    /// <inheritdoc/>
    public void Start(Action<ScanEvent> sink)
    {
        // Restarting first unhooks the old handlers, so each key never reaches the session twice.
        if (_sink is not null) Stop();
        _sink = sink;
        // PreviewKeyDown tunnels from the root, so VK scans arrive before any control's
        // own handlers. Text arrives as PreviewTextInput (covers digits + AltGr etc.).
        _root.PreviewKeyDown += OnPreviewKeyDown;
        _root.PreviewTextInput += OnPreviewTextInput;
    }

    /// <summary>
    /// Subscribe with a no-op sink — session telemetry (<see cref="Session"/>) stays
    /// collectible without attaching to a hub.
    /// </summary>
    public void Start() => Start(_ => { });

    /// <inheritdoc/>
    public void Stop()
    {
        _root.PreviewKeyDown -= OnPreviewKeyDown;
        _root.PreviewTextInput -= OnPreviewTextInput;
        _idle.Stop();
        // Resetting drops any half-assembled scan, so a later Start begins from an empty buffer.
        Session.Reset();
        _sink = null;
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // System keys (Alt+letter chords) report their real key under SystemKey.
        var key = e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key;
        var mods = Keyboard.Modifiers;
        var hid = VirtualKeyMap.FromVirtualKey(
            KeyInterop.VirtualKeyFromKey(key),
            mods.HasFlag(ModifierKeys.Control),
            mods.HasFlag(ModifierKeys.Shift),
            mods.HasFlag(ModifierKeys.Alt));
        // Keys the map does not recognise never reach the session, which leaves their Handled flag
        // untouched.
        if (hid is null) return; // not a wedge-relevant key (modifiers, arrows, F-keys, ...)
        if (Handle(hid, e.Timestamp)) e.Handled = true;
    }

    private void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Marked handled when the session consumed any of the text's keys.
        var handled = false;
        foreach (var hid in VirtualKeyMap.FromText(e.Text))
        {
            // Each character of one composition is fed in turn; the text is swallowed if any one
            // of them was consumed.
            handled |= Handle(hid, e.Timestamp);
        }
        if (handled) e.Handled = true;
    }

    /// <summary>Core dispatch shared by both event paths.</summary>
    private bool Handle(HidKey key, int stamp)
    {
        // Capture is decided again on every key, so a focus change takes effect from the next
        // keystroke.
        Session.Capture = CaptureMode switch
        {
            HidCaptureMode.Always => true,
            HidCaptureMode.Never => false,
            _ => !IsTextInputFocused(),
        };
        var totalMs = Monotonic(stamp);
        var step = Session.OnKey(key, totalMs);
        if (step.Scan is { } scan) Emit(scan);
        // Idle flush catches missing terminators; re-armed on every key.
        if (Session.Config.IdleFlushMs > 0 && Session.Pending > 0)
        {
            // Stopping before Start restarts the countdown, so the flush fires only after a full
            // quiet period following the last key.
            _idle.Stop();
            // The extra 5 ms lets the session's own idle check pass when the tick lands right on
            // the boundary.
            _idle.Interval = TimeSpan.FromMilliseconds(Session.Config.IdleFlushMs + 5);
            _idle.Start();
        }
        return step.Handled;
    }

    private void OnIdle(object? sender, EventArgs e)
    {
        _idle.Stop();
        // Environment.TickCount is the same millisecond clock behind the input timestamps, so it
        // can share the delta chain.
        if (Session.FlushIfIdle(Monotonic(Environment.TickCount)) is { } scan) Emit(scan);
    }

    /// <summary>
    /// Monotonic ms across the 32-bit tick wrap: accumulate deltas, so device
    /// inter-key intervals survive even across the ~49.7-day wrap.
    /// </summary>
    private long Monotonic(int stamp)
    {
        // The unchecked int difference stays correct across the wrap: a last stamp of int.MaxValue
        // - 2 and a new stamp of int.MinValue + 3 give +6.
        if (_lastStamp is int last) _mono += unchecked(stamp - last);
        _lastStamp = stamp;
        return _mono;
    }

    private void Emit(HidScan scan)
    {
        // Manual scans are typed by a person, so their text stays in the field.
        if (!scan.Manual && StripScanFromField) StripFromFocusedField(scan.Raw);
        var evt = new ScanEvent(
            scan.Raw,
            sym: null,
            scan.Manual ? ScanSource.Manual : ScanSource.Hid,
            _wallClock())
        {
            DeviceId = DeviceId,
            Via = "hid",
            HidTiming = scan.Timing,
        };
        // The sink runs before Scanned, in line with the documented order.
        _sink?.Invoke(evt);
        Scanned?.Invoke(evt);
    }

    /// <summary>True when a text editing surface has focus — the human-typing signal.</summary>
    private static bool IsTextInputFocused() =>
        Keyboard.FocusedElement is TextBoxBase { IsReadOnly: false } or PasswordBox
            or ComboBox { IsEditable: true };

    /// <summary>
    /// Strip a just-captured scan's visible characters from the focused TextBox. Scans are
    /// fast capture-only input: the token is already in the ScanEvent stream. Only acts when
    /// the text before the caret ends with the captured raw text (group separators removed).
    /// Fires on the scan beat, never per key.
    /// </summary>
    private static void StripFromFocusedField(string raw)
    {
        if (Keyboard.FocusedElement is not TextBox tb) return;
        var visible = raw.Replace("\u001D", "", StringComparison.Ordinal);
        var caret = tb.CaretIndex;
        // The caret must have at least as many characters behind it as the scan; an empty visible
        // scan leaves the field alone.
        if (visible.Length == 0 || caret < visible.Length) return;
        // The text is removed only if it sits right before the caret, so typed text that differs
        // is kept.
        if (string.CompareOrdinal(tb.Text, caret - visible.Length, visible, 0, visible.Length) != 0) return;
        tb.Text = tb.Text.Remove(caret - visible.Length, visible.Length);
        // Replacing Text moves the caret, so it is put back where the removed run began.
        tb.CaretIndex = caret - visible.Length;
    }
}

/// <summary>Window/element integration sugar.</summary>
public static class ScanHubWpfExtensions
{
    /// <summary>
    /// Attach a keyboard-wedge receiver for <paramref name="window"/> to the hub. Returns the
    /// receiver for capture-mode and config tuning.
    /// </summary>
    public static WpfHidScanReceiver AttachHid(this ScanHub hub, UIElement window, HidScanConfig? config = null)
    {
        // The receiver takes the hub's device id so its events carry the same id.
        var hid = new WpfHidScanReceiver(window, config) { DeviceId = hub.DeviceId };
        hub.Attach(hid);
        return hid;
    }
}
