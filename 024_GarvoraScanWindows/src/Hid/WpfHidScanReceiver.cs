using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using Garvora.Scan.Classify;
using Garvora.Scan.Hid;

namespace Garvora.Scan.Windows.Hid;

/// <summary>
/// WPF-Erfassung für HID-Scanner (Tastatur-Wedge). Hängt sich mit Vorschau-Ereignissen
/// (<c>PreviewKeyDown</c>/<c>PreviewTextInput</c>) an das <c>root</c>-<see cref="System.Windows.UIElement"/>,
/// in der Praxis an das <b>Fenster</b>, und speist die Zeichen in eine <see cref="HidScanSession"/>.
///
/// <para>Erkannte Scans gehen zuerst an einen fokussierten Direktempfänger
/// (<see cref="IHidDirectInput"/>); übernimmt dieser den Scan nicht, gehen sie an den Empfänger aus
/// <see cref="Start(Action{ScanEvent})"/>. <see cref="Scanned"/> wird in beiden Fällen ausgelöst.</para>
/// </summary>
public sealed class WpfHidScanReceiver : IScanSource
{
    private readonly UIElement _root;
    private readonly Func<long> _wallClock;
    private readonly DispatcherTimer _idle;
    private Action<ScanEvent>? _sink;
    // Monotonisierung der Event.Timestamp-Rohwerte: nur Differenzen + Akkumulation treiben die
    // Session (ihre Zeitachse startet bei 0).
    private int? _lastStamp;
    private long _mono;

    public WpfHidScanReceiver(UIElement root, HidScanConfig? config = null, Func<long>? wallClock = null)
    {
        _root = root ?? throw new ArgumentNullException(nameof(root));
        _wallClock = wallClock ?? ScanEvent.NowMs;
        Session = new HidScanSession(config);
        _idle = new DispatcherTimer(DispatcherPriority.Input, root.Dispatcher);
        _idle.Tick += OnIdle;
    }

    /// <summary>Ob ein abgeschlossener Scan aus dem fokussierten Textfeld wieder entfernt wird.</summary>
    public bool StripScanFromField { get; set; } = true;

    /// <summary>Die Emulations-Session.</summary>
    public HidScanSession Session { get; }

    /// <summary>Ob Scans erfasst werden (oder nur beobachtet).</summary>
    public HidCaptureMode CaptureMode { get; set; }

    /// <summary>Sichtbare Geräte-Kennung auf dem <see cref="ScanEvent"/>.</summary>
    public string? DeviceId { get; set; }

    /// <summary>Jeder erkannte Scan – auch wenn ein Direktempfänger ihn übernommen hat.</summary>
    public event Action<ScanEvent>? Scanned;

    /// <summary>Ob die Erfassung läuft.</summary>
    public bool IsRunning => _sink is not null;

    /// <summary>Startet die Erfassung ohne Empfänger; Scans sind dann nur über <see cref="Scanned"/> zu sehen.</summary>
    public void Start()
    {
        Start(static _ => { });
    }

    /// <inheritdoc />
    public void Start(Action<ScanEvent> sink)
    {
        // A second Start detaches the handlers first, so they are never subscribed twice, and the
        // session starts empty.
        if (_sink is not null) Stop();
        _sink = sink;
        // Tunneln an der Wurzel (Fenster), nie an einem einzelnen Feld.
        _root.PreviewKeyDown += OnPreviewKeyDown;
        _root.PreviewTextInput += OnPreviewTextInput;
    }

    /// <inheritdoc />
    public void Stop()
    {
        _root.PreviewKeyDown -= OnPreviewKeyDown;
        _root.PreviewTextInput -= OnPreviewTextInput;
        _idle.Stop();
        Session.Reset();
        _sink = null;
    }

    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        // Key combinations with Alt arrive as Key.System; the actual key is only found in
        // SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var mods = Keyboard.Modifiers;
        var hidKey = VirtualKeyMap.FromVirtualKey(KeyInterop.VirtualKeyFromKey(key), mods.HasFlag(ModifierKeys.Control), mods.HasFlag(ModifierKeys.Shift), mods.HasFlag(ModifierKeys.Alt));
        if (hidKey is null) return; // unbekannte Taste
        if (Handle(hidKey, e.Timestamp)) e.Handled = true;
    }

    private void OnPreviewTextInput(object? sender, TextCompositionEventArgs e)
    {
        var handled = false;
        foreach (var key in VirtualKeyMap.FromText(e.Text))
        {
            // Uses |= rather than ||, so every character of the text is fed to the session even
            // after one of them was handled.
            handled |= Handle(key, e.Timestamp);
        }
        if (handled) e.Handled = true;
    }

    private bool Handle(HidKey key, int stamp)
    {
        // Die Entscheidung fällt an jedem einzelnen Zeichen aus dem aktuellen Fokus.
        Session.Capture = CaptureMode switch
        {
            HidCaptureMode.Always => true,
            HidCaptureMode.Never => false,
            _ => !IsTextInputFocused(),
        };
        // In automatic mode, capture is off while an editable field has focus, so the characters
        // land in the field and are stripped from it after the scan.
        var step = Session.OnKey(key, Monotonic(stamp));
        if (step.Scan is { } scan)
        {
            Emit(scan);
        }
        // Leerlauf-Erkennung ohne Folge-Ereignis: nach IdleFlushMs ohne neues Zeichen wird ausgewertet.
        if (Session.Config.IdleFlushMs > 0 && Session.Pending > 0)
        {
            // The timer restarts on every key, so it fires IdleFlushMs after the last one. The
            // extra 5 ms puts the tick past the session's idle limit: with 40 ms the interval is
            // 45 ms.
            _idle.Stop();
            _idle.Interval = TimeSpan.FromMilliseconds(Session.Config.IdleFlushMs + 5);
            _idle.Start();
        }
        return step.Handled;
    }

    /// <summary>
    /// Schließt den laufenden Scan am Endezeichen eines fremden Feldes ab und liefert ihn an
    /// <paramref name="target"/>. Gibt <c>false</c> zurück, wenn kein Scan lief.
    /// </summary>
    public bool CompleteOnEnter(IHidDirectInput target)
    {
        // Stopping the timer keeps an idle tick from evaluating the session after this completion.
        _idle.Stop();
        var scan = Session.CompleteOnForeignEnter();
        if (scan is null) return false; // ein gewöhnlicher Enter ohne laufenden Scan
        Emit(scan, target);
        return true;
    }

    private void OnIdle(object? sender, EventArgs e)
    {
        // The timer is used one-shot; without the stop it would keep ticking.
        _idle.Stop();
        if (Session.FlushIfIdle(Monotonic(Environment.TickCount)) is { } scan)
        {
            Emit(scan);
        }
    }

    private long Monotonic(int stamp)
    {
        // Only differences between stamps count, so the first call returns 0. With the default
        // unchecked int arithmetic, a wrap of the raw stamp still gives the small positive step:
        // stamps 1000 then 1030 yield 0 then 30.
        if (_lastStamp is not null) _mono += stamp - _lastStamp.Value;
        _lastStamp = stamp;
        return _mono;
    }

    // target: expliziter Direktempfänger; ohne ihn gilt der fokussierte.
    private void Emit(HidScan scan, IHidDirectInput? target = null)
    {
        var ev = new ScanEvent(scan.Raw, null,
            scan.Manual ? ScanSource.Manual : ScanSource.Hid, _wallClock())
        {
            DeviceId = DeviceId, Via = "hid", HidTiming = scan.Timing,
        };
        var direktempfänger = target ?? FocusedDirectInput();
        // Only a true result counts as taken over. The field is then not stripped and the sink is
        // not called.
        if (direktempfänger?.OnHidScan(ev) == true)
        {
            // Direktempfänger hat den Scan übernommen.
            Scanned?.Invoke(ev);
            return;
        }
        // Der Scan ist als Text in ein Feld gelaufen: dort wieder entfernen.
        if (!scan.Manual && StripScanFromField)
        {
            StripFromFocusedField(scan.Raw);
        }
        _sink?.Invoke(ev);
        Scanned?.Invoke(ev);
    }

    private static bool IsTextInputFocused()
    {
        var focused = Keyboard.FocusedElement;
        // Read-only text boxes do not count as input, so scans are captured there.
        if (focused is TextBoxBase textBox) return !textBox.IsReadOnly;
        if (focused is PasswordBox) return true;
        if (focused is ComboBox combo && combo.IsEditable) return true;
        return FocusedDirectInput() is not null;
    }

    private static IHidDirectInput? FocusedDirectInput() => HidDirectInput.Find(
        Keyboard.FocusedElement, ParentOf, 512);

    /// <summary>
    /// The visual parent comes first, with the logical parent as fallback. Non-visual elements use
    /// only the logical tree.
    /// </summary>
    private static object? ParentOf(object o) => o is Visual or Visual3D
        ? VisualTreeHelper.GetParent((DependencyObject)o) ?? LogicalTreeHelper.GetParent((DependencyObject)o)
        : (o is DependencyObject d ? LogicalTreeHelper.GetParent(d) : null);

    /// <summary>
    /// Entfernt einen abgeschlossenen Scan aus der fokussierten <see cref="TextBox"/>, wenn sein
    /// Text am Caret endet.
    /// </summary>
    private static void StripFromFocusedField(string raw)
    {
        if (Keyboard.FocusedElement is not TextBox box) return;
        var cursor = raw.Replace("\u001D", string.Empty, StringComparison.Ordinal);
        var caret = box.CaretIndex;
        // Nothing happens for an empty scan or when the caret lies before the scan's length.
        if (cursor.Length == 0 || caret < cursor.Length) return;
        // The field is only changed if the text directly before the caret matches exactly
        // (ordinal). For example, with "ab12345", caret 7 and scan "12345", the field becomes "ab"
        // with caret 2.
        if (string.CompareOrdinal(box.Text, caret - cursor.Length, cursor, 0, cursor.Length) != 0) return;
        box.Text = box.Text.Remove(caret - cursor.Length, cursor.Length);
        box.CaretIndex = caret - cursor.Length;
    }
}
