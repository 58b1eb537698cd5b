/*
 * Shows a live camera preview and turns its frames into scans in one of three modes. Each frame
 * arrives on the capture thread in OnFrame, is converted to luminance and passed to
 * Pipeline.TryProcess. Scans raised by the pipeline reach Relay, which hands them to the UI thread
 * for Hub and Scanned. Preview drawing is coalesced through _uiPending, so at most one Render
 * waits on the dispatcher at a time. The mode radio buttons drive SetMode, and the Multi-mode
 * count shown in the panel is cached in _collected and resynchronised from each frame's output.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Collections.Generic;
using Garvora.Scan.Camera;
using Garvora.Scan.Windows.Strings;
using Garvora.UI.Controls;
using Garvora.UI.Localization;
using Garvora.UI.Theme;

namespace Garvora.Scan.Windows.Camera;

/// <summary>Camera scanner: live preview with code detection in three modes — single,
/// continuous, and multi-scan (collect many, confirm all). The shared pipeline decides
/// what is emitted or collected.</summary>
public sealed class CameraScannerView : UserControl
{
    private readonly WindowsCamera _camera = new();
    private readonly Image _preview = new() { Stretch = Stretch.UniformToFill };
    private readonly Canvas _overlay = new() { IsHitTestVisible = false };
    private readonly TextBlock _aimHint = new() { Foreground = Brushes.White, Padding = new(12, 6, 12, 6) };
    private readonly Border _aimHintBox;
    private readonly ToggleButton _torch = new() { Content = "\uE754", FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), MinWidth = 44, MinHeight = 44 };
    private readonly ComboBox _picker = new() { MinWidth = 180, Visibility = Visibility.Collapsed };
    private readonly TextBlock _error = new() { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.White, Margin = new(24), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Center, Visibility = Visibility.Collapsed };
    private readonly RadioButton _modeSingle = ModeButton();
    private readonly RadioButton _modeContinuous = ModeButton();
    private readonly RadioButton _modeMulti = ModeButton();
    private readonly StackPanel _modes = new() { Orientation = Orientation.Horizontal };
    private readonly TextBlock _multiFound = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
    private readonly Button _multiConfirm = new() { MinHeight = 40 };
    private readonly Button _multiClear = new() { MinHeight = 40, Margin = new Thickness(8, 0, 0, 0) };
    private readonly DockPanel _multiPanel = new() { Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed };
    private WriteableBitmap? _bitmap;
    /// <summary>
    /// Holds 0 or 1: it is set to 1 by Interlocked.Exchange when a Render is queued and cleared to
    /// 0 when that Render finishes.
    /// </summary>
    private int _uiPending;
    /// <summary>
    /// Caches the count last written to the Multi panel, so Render only rewrites the labels when
    /// the pipeline's count changes. A language change reapplies the text from this value.
    /// </summary>
    private int _collected;
    /// <summary>
    /// True while StartAsync runs. StartAsync sets ItemsSource and SelectedItem on the picker, and
    /// this flag keeps the resulting SelectionChanged from starting the camera again.
    /// </summary>
    private bool _starting;

    public CameraScannerView()
    {
        Pipeline = new CameraScanPipeline();
        // Relay is the normal subscriber, but ConfirmAll swaps it out for the length of one batch.
        Pipeline.Scanned += Relay;
        // A unique group name per instance means two scanner views in the same window cannot
        // uncheck each other's mode buttons.
        var group = "garvora-camera-mode-" + Guid.NewGuid().ToString("N");
        foreach (var r in new[] { _modeSingle, _modeContinuous, _modeMulti }) r.GroupName = group;
        _aimHint.SetBinding(TextBlock.TextProperty, Loc("AimHint"));
        _aimHintBox = new Border { Child = _aimHint, CornerRadius = new(8), Background = new SolidColorBrush(Color.FromArgb(0x73, 0, 0, 0)), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 16, 0, 0) };
        _torch.TestId("tsd-torch");
        _torch.HorizontalAlignment = HorizontalAlignment.Right;
        _torch.VerticalAlignment = VerticalAlignment.Top;
        _torch.Margin = new(8);
        _torch.Visibility = Visibility.Collapsed;
        _torch.Checked += (_, _) => { _camera.Torch = true; UpdateTorchName(); };
        _torch.Unchecked += (_, _) => { _camera.Torch = false; UpdateTorchName(); };
        UpdateTorchName();
        _picker.HorizontalAlignment = HorizontalAlignment.Left;
        _picker.VerticalAlignment = VerticalAlignment.Top;
        _picker.Margin = new(8);
        _picker.DisplayMemberPath = "Name";
        AutomationName(_picker, "Camera");
        // This async lambda restarts the camera on a user's choice of device; selections made by
        // StartAsync itself are ignored through _starting.
        _picker.SelectionChanged += async (_, _) => { if (!_starting && _picker.SelectedItem is CameraInfo i) await StartAsync(i.Id); };

        var stage = new Grid { ClipToBounds = true, Background = Brushes.Black, MinHeight = 240 };
        stage.Children.Add(_preview);
        stage.Children.Add(_overlay);
        stage.Children.Add(_aimHintBox);
        stage.Children.Add(_error);
        stage.Children.Add(_picker);
        stage.Children.Add(_torch);
        stage.SizeChanged += (_, _) => _overlay.Children.Clear(); // resize → stale live boxes cleared
        _modeSingle.SetBinding(ContentControl.ContentProperty, Loc("ModeSingle"));
        _modeContinuous.SetBinding(ContentControl.ContentProperty, Loc("ModeContinuous"));
        _modeMulti.SetBinding(ContentControl.ContentProperty, Loc("ModeMulti"));
        _modeMulti.TestId("tsd-multiscan");
        _modeSingle.Checked += (_, _) => SetMode(CameraScanMode.Single);
        _modeContinuous.Checked += (_, _) => SetMode(CameraScanMode.Continuous);
        _modeMulti.Checked += (_, _) => SetMode(CameraScanMode.Multi);
        _modes.Children.Add(_modeSingle); _modes.Children.Add(_modeContinuous); _modes.Children.Add(_modeMulti);
        // This must come after the Checked handlers above, so the initial mode reaches the
        // pipeline and the hint, panel and overlay through the same SetMode path.
        _modeSingle.IsChecked = true;

        _multiClear.SetBinding(ContentControl.ContentProperty, Loc("MultiClear"));
        _multiClear.Click += (_, _) => { Pipeline.ClearCollected(); SetCollected(0); };
        _multiConfirm.Style = TryFindResource("Garvora.Style.PrimaryButton") as Style;
        _multiConfirm.Click += (_, _) => ConfirmAll();
        DockPanel.SetDock(_multiClear, Dock.Right);
        DockPanel.SetDock(_multiFound, Dock.Left);
        _multiPanel.Children.Add(_multiFound);
        _multiPanel.Children.Add(_multiClear);
        _multiPanel.Children.Add(_multiConfirm);
        // Starts with zero-count labels and with Confirm and Clear disabled.
        SetCollected(0);

        var bar = new StackPanel { Margin = new Thickness(12, 8, 12, 8) };
        bar.Children.Add(_modes);
        bar.Children.Add(_multiPanel);

        // The viewport takes the remaining space; the mode/panel bar sizes to its content below it.
        var layout = new Grid();
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(bar, 1);
        layout.Children.Add(stage);
        layout.Children.Add(bar);
        Content = layout;

        _camera.FrameArrived += OnFrame;
        // Each load starts with no camera id, so the camera is chosen by WindowsCamera's default.
        Loaded += async (_, _) => await StartAsync();
        Unloaded += async (_, _) => await _camera.StopAsync();
        // The Multi labels are formatted strings rather than bindings, so they must be rebuilt
        // from _collected when the language changes. The work is queued on the dispatcher before
        // it touches the controls.
        GarvoraLanguage.Changed += (_, _) => Dispatcher.BeginInvoke(() => { SetCollected(_collected); UpdateTorchName(); });
    }

    /// <summary>The camera policy core (mode, throttle, collection).</summary>
    public CameraScanPipeline Pipeline { get; }

    /// <summary>Optional shared hub for Observe.</summary>
    public ScanHub? Hub { get; set; }

    /// <summary>Pin a device by id.</summary>
    public string? DeviceId { get => Pipeline.DeviceId; set => Pipeline.DeviceId = value; }

    /// <summary>Whether the host's mode picker is shown (a panel may force Multi-scan only).</summary>
    public bool ShowModePicker { get => _modes.Visibility == Visibility.Visible; set => _modes.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }

    /// <summary>Active scan mode.</summary>
    public CameraScanMode Mode
    {
        get => Pipeline.Mode;
        // The setter goes through the radio button, so SetMode runs from its Checked handler.
        // Setting the mode that is already active raises no Checked event, so nothing is reset.
        set => (value == CameraScanMode.Continuous ? _modeContinuous : value == CameraScanMode.Multi ? _modeMulti : _modeSingle).IsChecked = true;
    }

    /// <summary>Fires once per successful scan (single/continuous). Raised on the
    /// UI thread.</summary>
    public event Action<ScanEvent>? Scanned;

    /// <summary>Fires on Confirm with every collected code (Multi mode).</summary>
    public event Action<IReadOnlyList<ScanEvent>>? MultiConfirmed;

    public async Task StartAsync(string? cameraId = null)
    {
        _starting = true;
        try
        {
            var cameras = await WindowsCamera.ListAsync();
            _picker.ItemsSource = cameras;
            // The picker is shown only when there is more than one camera to choose between.
            _picker.Visibility = cameras.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
            var err = await _camera.StartAsync(cameraId);
            // The requested camera is selected if listed, otherwise the first camera. _starting is
            // still true here, so this selection does not restart anything.
            _picker.SelectedItem = cameras.FirstOrDefault(c => c.Id == cameraId) ?? cameras.FirstOrDefault();
            ShowError(err);
            _torch.IsChecked = false;
            // Unchecking first raises Unchecked when the torch was on, which turns the camera's
            // torch off before visibility is updated for the new device.
            _torch.Visibility = _camera.TorchSupported ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception) { ShowError(CameraError.Unavailable); }
        finally { _starting = false; }
    }

    public Task StopAsync() => _camera.StopAsync();

    // ---- mode / collection ----

    private void ShowError(CameraError e)
    {
        _error.Visibility = e == CameraError.None ? Visibility.Collapsed : Visibility.Visible;
        // Every error other than NoAccess shows the unavailable text. For None the binding is
        // still set, but the block stays collapsed.
        _error.SetBinding(TextBlock.TextProperty, Loc(e == CameraError.NoAccess ? "CameraNoAccess" : "CameraUnavailable"));
    }

    private void SetMode(CameraScanMode m)
    {
        Pipeline.Mode = m;
        _aimHintBox.Visibility = m == CameraScanMode.Single ? Visibility.Visible : Visibility.Collapsed;
        _multiPanel.Visibility = m == CameraScanMode.Multi ? Visibility.Visible : Visibility.Collapsed;
        // Only the displayed count is reset here; the next frame's output overwrites it if the
        // pipeline still reports collected codes.
        SetCollected(0);
        _overlay.Children.Clear();
    }

    private void ConfirmAll()
    {
        // Collect the confirmed codes synchronously instead of relaying each one
        // through the dispatcher, then deliver them together.
        var events = new List<ScanEvent>();
        void Collect(ScanEvent e) => events.Add(e);
        // Relay is swapped for Collect so that codes the pipeline raises during ConfirmAll land in
        // one list instead of being queued one by one. The finally block restores Relay even if
        // ConfirmAll throws.
        Pipeline.Scanned -= Relay;
        Pipeline.Scanned += Collect;
        try { Pipeline.ConfirmAll(); }
        finally
        {
            Pipeline.Scanned -= Collect;
            Pipeline.Scanned += Relay;
        }
        SetCollected(0);
        // Each code is published to the hub first, then the whole list goes out in a single
        // MultiConfirmed, all on the UI thread of the click.
        foreach (var e in events) Hub?.Publish(e);
        MultiConfirmed?.Invoke(events);
    }

    /// <summary>
    /// Called from the capture thread, so it queues Deliver, and Scanned handlers therefore run on
    /// the UI thread.
    /// </summary>
    private void Relay(ScanEvent e) => Dispatcher.BeginInvoke(() => Deliver(e));

    private void Deliver(ScanEvent e)
    {
        Hub?.Publish(e);
        Scanned?.Invoke(e);
    }

    private void SetCollected(int n)
    {
        _collected = n;
        _multiFound.Text = ScanStrings.MultiFound(n);
        _multiConfirm.Content = ScanStrings.MultiConfirm(n);
        // Confirm and Clear are both enabled only when at least one code has been collected.
        _multiConfirm.IsEnabled = n > 0;
        _multiClear.IsEnabled = n > 0;
    }

    /// <summary>
    /// The name describes what pressing will do: while the torch is on, the button reads as turning
    /// it off.
    /// </summary>
    private void UpdateTorchName() => AutomationName(_torch, _torch.IsChecked == true ? "TorchOff" : "TorchOn");

    // ---- per-frame ----

    private void OnFrame(CameraFrame f)
    {
        // Conversion and the shared scan core run on the capture callback thread (off
        // the UI thread — no per-frame UI cost). Scans deliver immediately via
        // Relay; the preview draw is coalesced: skipped while another is queued.
        var pixels = Luminance.FromBgra32(f.Bgra, f.Width, f.Height, f.Stride);
        // Scanning runs for every frame, before the throttle below; output may be null, which
        // Render treats as preview only.
        var output = Pipeline.TryProcess(pixels, f.Width, f.Height, 0);
        // Exchange returns the previous flag. If it was already 1, a Render is pending and this
        // frame's preview is dropped. For example, if three frames arrive while the UI is busy,
        // only the first is drawn, yet all three were scanned.
        if (System.Threading.Interlocked.Exchange(ref _uiPending, 1) == 1) return;
        Dispatcher.BeginInvoke(() =>
        {
            try { Render(f, output); }
            finally { System.Threading.Volatile.Write(ref _uiPending, 0); }
        });
    }

    private void Render(CameraFrame f, FrameOutput? output)
    {
        // The bitmap is reallocated only when the frame size changes, for example on a switch from
        // a 1280×720 to a 1920×1080 camera; otherwise pixels are written into the existing one.
        if (_bitmap is null || _bitmap.PixelWidth != f.Width || _bitmap.PixelHeight != f.Height)
        {
            _bitmap = new WriteableBitmap(f.Width, f.Height, 96, 96, PixelFormats.Bgra32, null);
            _preview.Source = _bitmap;
        }
        _bitmap.WritePixels(new Int32Rect(0, 0, f.Width, f.Height), f.Bgra, f.Stride, 0);
        if (output is null) return;
        // This keeps the Multi panel in step with the pipeline's collection, including codes
        // collected since the last drawn frame.
        if (output.Collected.Count != _collected) SetCollected(output.Collected.Count);
        DrawOverlay(f.Width, f.Height, output);
    }

    // Uniform-fill ("xMidYMid slice") maps frame coords to the overlay canvas.
    private void DrawOverlay(int fw, int fh, FrameOutput output)
    {
        _overlay.Children.Clear();
        var w = _overlay.ActualWidth;
        var h = _overlay.ActualHeight;
        // Before layout the canvas has zero size; nothing is drawn and the overlay stays cleared.
        if (w <= 0 || h <= 0) return;
        // Taking the larger ratio covers the canvas and crops the overflow. For an 800×600 canvas
        // and a 1280×720 frame: scale = max(0.625, 0.833) = 0.833, so the frame spans 1066.7×600,
        // dx = −133.3 and dy = 0.
        var scale = Math.Max(w / fw, h / fh);
        var dx = (w - fw * scale) / 2;
        var dy = (h - fh * scale) / 2;

        void Rect(FrameBox b, Brush stroke, double thickness, double radius)
        {
            // Width and height are clamped to at least 1 so a zero-size box still shows as a mark.
            var r = new Rectangle
            {
                Stroke = stroke,
                StrokeThickness = thickness,
                RadiusX = radius,
                RadiusY = radius,
                Width = Math.Max(1, (b.Right - b.Left) * scale),
                Height = Math.Max(1, (b.Bottom - b.Top) * scale)
            };
            Canvas.SetLeft(r, b.Left * scale + dx);
            Canvas.SetTop(r, b.Top * scale + dy);
            _overlay.Children.Add(r);
        }

        // The aim box appears only in Single mode, matching the aim hint that SetMode shows only
        // there.
        if (Pipeline.Mode == CameraScanMode.Single)
            Rect(Pipeline.AimBox(fw, fh), new SolidColorBrush(Color.FromArgb(0xD9, 255, 255, 255)), 2, 16);
        foreach (var code in output.Overlay)
        {
            // Emitted codes take the success tone; Collected and OutOfAim take the warning tone;
            // any other state is drawn in translucent white.
            var tone = code.State switch
            {
                OverlayState.Emitted => ToneBrush(StatusTone.Success),
                OverlayState.Collected or OverlayState.OutOfAim => ToneBrush(StatusTone.Warning),
                _ => new SolidColorBrush(Color.FromArgb(0x80, 255, 255, 255))
            };
            Rect(code.Box, tone, 3, 0);
        }
    }

    /// <summary>
    /// When the theme resource is missing, either tone falls back to lime green.
    /// </summary>
    private Brush ToneBrush(StatusTone t) => TryFindResource(StatusToneKeys.Of(t) + ".Brush") as Brush ?? Brushes.LimeGreen;

    /// <summary>
    /// The radio buttons borrow the application's ToggleButton style; if there is no Application or
    /// no such style, Style stays null and the default look is used.
    /// </summary>
    private static RadioButton ModeButton() => new() { MinHeight = 40, Margin = new Thickness(0, 0, 8, 0), Style = Application.Current?.TryFindResource(typeof(ToggleButton)) as Style };
    /// <summary>
    /// The "[key]" path binds through ScanStrings.Table's indexer, so every localized text and
    /// automation name in the view resolves by key.
    /// </summary>
    private static Binding Loc(string key) => new("[" + key + "]") { Source = ScanStrings.Table, Mode = BindingMode.OneWay };
    private static void AutomationName(FrameworkElement e, string key) => e.SetBinding(AutomationProperties.NameProperty, Loc(key));
}
