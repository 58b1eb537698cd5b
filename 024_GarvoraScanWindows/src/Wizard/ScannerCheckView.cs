/*
 * Provides a WPF control, built entirely in code, that checks a scanner. The user picks keyboard
 * or camera input and scans a test code, or types one and presses Enter; each scan ends up in
 * Evaluate, which asks ScannerCheck for a report and ShowReport draws it. On Loaded the view
 * claims scans from the host Hub, or from a hub of its own when none is set, and on Unloaded it
 * releases that claim and detaches its own hub. The sound toggle, printer button and Done button
 * talk back to the host through events.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Garvora.Scan.Classify;
using Garvora.Scan.Feedback;
using Garvora.Scan.Windows.Camera;
using Garvora.Scan.Windows.Hid;
using Garvora.Scan.Windows.Strings;
using Garvora.Scan.Wizard;
using Garvora.UI;
using Garvora.UI.Controls;
using Garvora.UI.Localization;
using Garvora.UI.Theme;

namespace Garvora.Scan.Windows.Wizard;

/// <summary>
/// Шаг «Проверка сканера»: выбор вида сканера, тестовое сканирование с отчётом проверки,
/// тумблер звука и кнопка настройки печати.<br/>
/// <see cref="CameraScannerView"/> подключается только при выборе режима «камера»
/// и отключается при его смене.
/// </summary>
public sealed class ScannerCheckView : UserControl
{
    /// <summary>
    /// Each item carries a ScannerKind in its Tag, and ApplyKind reads that tag, not the index.
    /// </summary>
    private readonly ComboBox _kind = new() { MinWidth = 260, MinHeight = 40 };
    private readonly TextBox _test = new() { MinHeight = 40 };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap };
    private readonly StatusChip _verdict = new() { Visibility = Visibility.Collapsed,
        HorizontalAlignment = HorizontalAlignment.Left };
    private readonly StackPanel _items = new();
    private readonly StackPanel _report = new() { Margin = new Thickness(0, 4, 0, 4) };
    private readonly CheckBox _sound = new() { MinHeight = 40, VerticalContentAlignment = VerticalAlignment.Center };
    private readonly Button _printer = new() { MinHeight = 40, HorizontalAlignment = HorizontalAlignment.Left,
        Visibility = Visibility.Collapsed };
    private readonly Button _retry = new() { MinHeight = 40, IsEnabled = false };
    private readonly Button _done = new() { MinHeight = 40, Margin = new Thickness(8, 0, 0, 0) };
    /// <summary>
    /// Stays collapsed until camera mode is chosen; ApplyKind puts the camera view inside it.
    /// </summary>
    private readonly ContentControl _cameraHost = new() { Height = 320, Visibility = Visibility.Collapsed };
    private CameraScannerView? _camera;
    /// <summary>
    /// Set only when Attach found no Hub but did find a window; Detach clears both this field and
    /// _ownHid.
    /// </summary>
    private ScanHub? _ownHub;
    private WpfHidScanReceiver? _ownHid;
    /// <summary>
    /// Token returned by the hub's Claim; it is disposed in Detach so scans stop reaching this
    /// view.
    /// </summary>
    private IDisposable? _claim;
    private CheckReport? _lastReport;
    /// <summary>
    /// Backing delegate for the custom PrinterSetupRequested accessors, which also switch the
    /// button's visibility.
    /// </summary>
    private EventHandler? _printerHandler;
    private FeedbackSettings _settings = new();

    /// <summary>Хост-хаб; без него — держим свой.</summary>
    public ScanHub? Hub { get; set; }

    /// <summary>Правила классификации кодов для проверки.</summary>
    public ScanClassifyOptions? Options { get; set; }

    /// <summary>Настройки звукового отклика этого экрана.</summary>
    public FeedbackSettings Settings
    {
        get => _settings;
        set
        {
            // Assigned before IsChecked changes, because setting the box raises Checked or
            // Unchecked, which calls SetSound. SetSound then sees the value already equal and does
            // not raise SettingsChanged for a value the host set itself.
            _settings = value;
            _sound.IsChecked = value.Sound;
        }
    }

    /// <summary>Тумблер звука изменён.</summary>
    public event Action<FeedbackSettings>? SettingsChanged;

    /// <summary>Проверка закончена — передаётся последний отчёт.</summary>
    public event Action<CheckReport?>? Done;

    /// <summary>«Настроить печать»; кнопка видна, пока есть подписчики.</summary>
    public event EventHandler? PrinterSetupRequested
    {
        add { _printerHandler += value; _printer.Visibility = Visibility.Visible; }
        // Removing the last subscriber leaves the delegate null, and only then is the button
        // hidden again.
        remove { _printerHandler -= value; if (_printerHandler is null) _printer.Visibility = Visibility.Collapsed; }
    }

    /// <summary>Последний показанный отчёт.</summary>
    public CheckReport? LastReport => _lastReport;

    public ScannerCheckView()
    {
        // Вид сканера — Keyboard/Camera, названия пунктов локализованные.
        _kind.TestId("tsd-scanner-vendor");
        _kind.Items.Add(new ComboBoxItem { Tag = ScannerKind.Keyboard });
        // Item 0 is Keyboard and item 1 is Camera; the bindings below rely on that order.
        _kind.Items.Add(new ComboBoxItem { Tag = ScannerKind.Camera });
        ((ComboBoxItem)_kind.Items[0]).SetBinding(ContentControl.ContentProperty, Loc("SourceHid"));
        ((ComboBoxItem)_kind.Items[1]).SetBinding(ContentControl.ContentProperty, Loc("SourceCamera"));
        // Set before SelectionChanged is hooked, so ApplyKind does not run during construction and
        // keyboard mode starts without a camera view.
        _kind.SelectedIndex = 0;
        _kind.SelectionChanged += (_, _) => ApplyKind();
        AutomationName(_kind, nameof(ScanStrings.Scanner));

        _test.TestId("tsd-scanner-test");
        _test.AddHandler(KeyDownEvent, new KeyEventHandler((_, e) =>
        {
            // Whitespace-only input is ignored. Other input is passed on untrimmed, so "  123 " is
            // evaluated with its spaces.
            if (e.Key != Key.Enter || _test.Text.Trim().Length == 0) return;
            Evaluate(new ScanEvent(_test.Text, default, ScanSource.Manual, ScanEvent.NowMs()) { Via = "manual" });
            // Clears the box only after Evaluate has run, and marks Enter handled so it goes no
            // further.
            _test.Clear();
            e.Handled = true;
        }));
        AutomationName(_test, nameof(ScanStrings.ManualEntry));

        _report.TestId("tsd-scanner-gs-check");
        _report.Children.Add(_status); _report.Children.Add(_verdict); _report.Children.Add(_items);
        _sound.TestId("tsd-feedback-sound");
        _sound.SetBinding(ContentControl.ContentProperty, Loc("FeedbackSound"));
        // Runs before the Checked and Unchecked handlers are attached, so the first value raises
        // no event.
        _sound.IsChecked = Settings.Sound;
        _sound.Checked += (_, _) => SetSound(true);
        _sound.Unchecked += (_, _) => SetSound(false);
        _printer.TestId("tsd-printer-setup");
        _printer.SetBinding(ContentControl.ContentProperty, Loc("Printer"));
        _printer.Click += (_, _) => _printerHandler?.Invoke(this, EventArgs.Empty);
        _retry.SetBinding(ContentControl.ContentProperty, Loc("Retry"));
        // Retry only resets the view to its waiting state; ShowReport(null) then disables Retry
        // again until the next scan.
        _retry.Click += (_, _) => ShowReport(null);
        _done.SetBinding(ContentControl.ContentProperty, Loc("Done"));
        _done.Style = TryFindResource("Garvora.Style.PrimaryButton") as System.Windows.Style;
        // Passes whatever report is stored, which is null if nothing has been scanned since the
        // last reset.
        _done.Click += (_, _) => Done?.Invoke(_lastReport);

        TextBlock title = new() { Style = TryFindResource("Garvora.Text.Title") as System.Windows.Style, Margin = new Thickness(0, 0, 0, 4) };
        title.SetBinding(TextBlock.TextProperty, Loc("CheckTitle"));
        TextBlock intro = new() { TextWrapping = TextWrapping.Wrap };
        intro.SetBinding(TextBlock.TextProperty, Loc("CheckIntro"));
        TextBlock pcHow = new() { TextWrapping = TextWrapping.Wrap, Style = TryFindResource("Garvora.Text.Muted") as System.Windows.Style };
        pcHow.SetBinding(TextBlock.TextProperty, Loc("CheckHowToPc"));
        StackPanel bar = new() { Orientation = Orientation.Horizontal };
        bar.Children.Add(_retry); bar.Children.Add(_done);
        StackPanel body = new() { Margin = new Thickness(16) };
        foreach (UIElement e in new UIElement[] { title, intro, _kind, pcHow, _cameraHost, _test, _report, _sound, _printer, bar })
        {
            // Only elements whose margin is still default get the 12-pixel bottom gap, so _report
            // keeps the margin it was created with.
            if (e is FrameworkElement fe && fe.Margin == default) fe.Margin = new Thickness(0, 0, 0, 12);
            body.Children.Add(e);
        }
        Content = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        ShowReport(null);
        Loaded += (_, _) => Attach();
        Unloaded += (_, _) => Detach();
        // The status text, verdict and item lines are set as plain strings, not bindings, so after
        // a language change the last report is drawn again on the UI thread.
        GarvoraLanguage.Changed += (_, _) => Dispatcher.BeginInvoke(() => ShowReport(_lastReport));
    }

    /// <summary>Прогон без железа: синтетическое событие сквозь тот же путь проверки.</summary>
    public CheckReport Evaluate(ScanEvent e)
    {
        // Options may be null and is passed through unchanged. The manual entry box and the hub
        // claim both call this same method.
        CheckReport r = ScannerCheck.Evaluate(e, Options, 50);
        ShowReport(r);
        return r;
    }

    private void Attach()
    {
        ScanHub? hub = Hub;
        // A private hub is only created when there is no host Hub and a window exists. Without a
        // window, hub stays null, no claim is made and no scans arrive.
        if (hub is null && Window.GetWindow(this) is { } w)
        {
            _ownHub = hub = new ScanHub();
            _ownHid = new WpfHidScanReceiver(w);
            hub.Attach(_ownHid);
        }
        // The hub's callback is posted to the dispatcher, because Evaluate updates controls and
        // must run on the UI thread.
        _claim = hub?.Claim(e => Dispatcher.BeginInvoke(() => Evaluate(e)));
        // A camera view made before Attach ran got a null hub, so it is given the hub here.
        if (_camera is not null) _camera.Hub = hub;
    }

    private void Detach()
    {
        // The claim is released first, so no more scans are routed to this view while the private
        // hub is being detached.
        _claim?.Dispose(); _claim = null;
        if (_ownHub is not null)
        {
            // Хост-хаб не трогаем — отключаем только свой.
            _ownHub.DetachAll(); _ownHub = null; _ownHid = null;
        }
    }

    private void ApplyKind()
    {
        // False when nothing is selected or the tag is not Camera.
        bool camera = (_kind.SelectedItem as ComboBoxItem)?.Tag is ScannerKind.Camera;
        if (camera && _camera is null)
        {
            // Created lazily with whichever hub exists now; if Attach has not yet run, this is
            // null until Attach sets it.
            _camera = new CameraScannerView { ShowModePicker = false, Hub = Hub ?? _ownHub };
            _cameraHost.Content = _camera;
        }
        _cameraHost.Visibility = camera ? Visibility.Visible : Visibility.Collapsed;
        if (!camera && _camera is not null)
        {
            // The stop is not awaited. The view is dropped at once, and choosing camera again
            // builds a new one.
            _camera.StopAsync();
            _cameraHost.Content = null;
            _camera = null;
        }
    }

    private void SetSound(bool on)
    {
        if (Settings.Sound == on) return;       // тумблер выставлен из Settings — не сообщаем повторно
        // Builds a copy with only Sound changed, so the object held by the host is not altered.
        _settings = Settings with { Sound = on };
        SettingsChanged?.Invoke(Settings);
    }

    private void ShowReport(CheckReport? r)
    {
        // Stored before drawing, so LastReport, Done and the redraw after a language change all
        // use this report.
        _lastReport = r;
        _retry.IsEnabled = r is not null;
        // Old lines are removed first, so drawing the same report again does not duplicate them.
        _items.Children.Clear();
        if (r is null)
        {
            _status.Visibility = Visibility.Visible;
            _status.Text = ScanStrings.CheckWaiting;
            _verdict.Visibility = Visibility.Collapsed;
            return;
        }
        _status.Visibility = Visibility.Collapsed;
        _verdict.Visibility = Visibility.Visible;
        _verdict.Label = r.Passed ? ScanStrings.CheckPassed : ScanStrings.CheckFailed;
        _verdict.Tone = r.Passed ? StatusTone.Success : StatusTone.Danger;
        foreach (CheckItem ci in r.Items)
        {
            // Item levels map to tones. A Warn item shows as a warning, and any level not listed
            // shows as an error.
            StatusTone tone = ci.Level switch
            {
                CheckLevel.Ok => StatusTone.Success,
                CheckLevel.Info => StatusTone.Info,
                CheckLevel.Warn => StatusTone.Warning,
                _ => StatusTone.Danger,
            };
            TextBlock dot = new() { Text = "● ", VerticalAlignment = VerticalAlignment.Top };
            // The brush key is the tone's key plus ".Brush". It is set as a resource reference, so
            // the dot follows theme changes without a redraw.
            dot.SetResourceReference(TextBlock.ForegroundProperty, StatusToneKeys.Of(tone) + ".Brush");
            // The item's text is built now from a lookup on the table's indexer, so it only
            // changes when ShowReport runs again.
            TextBlock txt = new() { Text = ci.Text(k => ScanStrings.Table[k]), TextWrapping = TextWrapping.Wrap };
            DockPanel line = new() { Margin = new Thickness(0, 4, 0, 0) };
            DockPanel.SetDock(dot, Dock.Left); line.Children.Add(dot); line.Children.Add(txt);
            _items.Children.Add(line);
        }
    }

    /// <summary>
    /// Binds to the table's indexer, so Loc("Retry") gives the path "[Retry]". OneWay means the
    /// control only reads the text.
    /// </summary>
    private static Binding Loc(string key) => new($"[{key}]")
        { Source = ScanStrings.Table, Mode = BindingMode.OneWay };

    /// <summary>
    /// Callers pass nameof(ScanStrings.Scanner), which is "Scanner", the same string as
    /// Keys.Scanner.
    /// </summary>
    private static void AutomationName(FrameworkElement e, string key) =>
        e.SetBinding(AutomationProperties.NameProperty, Loc(key));
}
