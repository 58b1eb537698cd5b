/*
 * Hosts the camera mode, whose content is rebuilt in full by Render. Render runs whenever any of
 * the model, runtime or Wi-Fi observables changes, posted to the dispatcher. Each time, it asks
 * the model which screen applies given the webcam permission. It starts the recorder service the
 * first time the camera screen is reached, and it stops the live stream whenever the screen is
 * anything other than viewer detail. The live picture's camera, Image and cancellation source
 * persist across redraws, so a redraw of the same camera reuses the running stream. A one-second
 * timer rewrites only the retry countdown, and Dispose tears everything down in order.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Garvora.Camera;
using Garvora.Camera.Clips;
using Garvora.Camera.Data;
using Garvora.Camera.Recorder;
using Garvora.Camera.Viewer;
using Garvora.Core.Platform;
using Garvora.Device;
using Garvora.Device.Bridge;
using Garvora.Platform;
using Windows.Security.Authorization.AppCapabilityAccess;

namespace Garvora.App;

/// <summary>
/// The camera mode: <see cref="CameraAppModel"/> over the camera's prefs (secrets in the DPAPI
/// store) and its runtime, showing the view of its current <see cref="CameraScreenKind"/>. On the
/// camera screen the recorder service runs (capture, clip server, bridge registration, clip
/// upload), with the Wi-Fi signal read into its status; leaving the mode stops it. A viewer's
/// camera shows its live picture, read from the bridge while its screen is open.
/// </summary>
internal sealed class CameraMode : ContentControl, IDisposable
{
    private readonly CameraPrefs _prefs;
    private readonly CameraRuntime _runtime = new();
    private readonly CameraEnvironment _env;
    private readonly CameraAppModel _model;
    private readonly WifiSignalMonitor _wifi = new();
    /// <summary>
    /// _service stays null until Render first reaches the camera screen. After that it is only
    /// disposed in Dispose and is never recreated or cleared.
    /// </summary>
    private CameraService? _service;
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// _retrySince holds the Environment.TickCount64 value, in milliseconds, from when RetryingInMs
    /// last changed. RetryText measures elapsed time against it.
    /// </summary>
    private long _retrySince;
    /// <summary>
    /// _retryText is the block built by the most recent CameraView. The timer writes into it in
    /// place, so the countdown moves without a full redraw.
    /// </summary>
    private TextBlock? _retryText;
    /// <summary>
    /// _liveCamera is the id whose stream is running. When it is null, the next ViewerDetail starts
    /// a fresh stream.
    /// </summary>
    private string? _liveCamera;
    private Image? _livePicture;
    private CancellationTokenSource? _live;

    public CameraMode(AppDataLayout layout, string version, bool signedIn)
    {
        // Prefs and the environment share one "camera" folder under the app's data root. The
        // secret store is scoped to "camera" as well.
        var dir = Path.Combine(layout.Root, "camera");
        _prefs = new CameraPrefs(dir, DpapiSecretStore.For(layout, "camera"), () => Environment.MachineName);
        // Without a Wi-Fi reading, the RSSI reported to the environment is 0.
        _env = new CameraEnvironment { AppVersion = version, DataDir = dir, WifiRssi = () => _wifi.Rssi ?? 0 };
        _model = new CameraAppModel(_prefs, _runtime);
        if (signedIn) _model.SignInCompleted();
        _wifi.Start();
        // Each entry subscribes a callback to one observable's Changed event. The loop hands every
        // entry the same dispatcher-posted Render, so each change queues a full redraw, and
        // several changes in a row queue several.
        foreach (var changed in new Action<Action>[]
        {
            a => _model.Mode.Changed += _ => a(), a => _model.Bridge.Changed += _ => a(), a => _model.Pair.Changed += _ => a(),
            a => _model.Repairing.Changed += _ => a(), a => _model.PairSkipped.Changed += _ => a(),
            a => _model.SignedIn.Changed += _ => a(), a => _model.SigningIn.Changed += _ => a(),
            a => _model.SignInSkipped.Changed += _ => a(), a => _model.Viewer.Changed += _ => a(),
            a => _model.Recordings.Changed += _ => a(), a => _model.SelectedCamera.Changed += _ => a(),
            a => _model.Settings.Changed += _ => a(), a => _runtime.Recording.Changed += _ => a(),
            a => _runtime.LastError.Changed += _ => a(), a => _runtime.Bridge.Changed += _ => a(),
            a => _wifi.Weak.Changed += _ => a(), a => _runtime.BytesUsed.Changed += _ => a(),
            a => _runtime.LimitBytes.Changed += _ => a(), a => _runtime.RetryingInMs.Changed += _ => a(),
            a => _runtime.AvailableDevices.Changed += _ => a(),
        })
            changed(() => Dispatcher.BeginInvoke(Render));
        // The retry delay is told once; the countdown runs from when it was told.
        _runtime.RetryingInMs.Changed += _ => _retrySince = Environment.TickCount64;
        // On each tick the timer updates only the retry text and leaves the rest of the content
        // untouched.
        _tick.Tick += (_, _) => { if (_retryText is not null) _retryText.Text = RetryText(); };
        _tick.Start();
        Render();
    }

    /// <summary>
    /// This also returns true when Windows would still prompt, so only other access statuses are
    /// passed to the model as not granted.
    /// </summary>
    private static bool CameraGranted() =>
        AppCapability.Create("webcam").CheckAccess() is AppCapabilityAccessStatus.Allowed or AppCapabilityAccessStatus.UserPromptRequired;

    private void Render()
    {
        var screen = _model.Screen(CameraGranted());
        // Any screen other than viewer detail cancels the live stream before the new content is
        // built.
        if (screen != CameraScreenKind.ViewerDetail) StopLive();
        if (screen == CameraScreenKind.Camera && _service is null)
        {
            // The service is created once. It gets the capture process factory, the device id
            // installed by prefs, and ClipCutter's Cut for clips.
            _service = new CameraService(_prefs, _runtime, _env, bus => new CaptureProcess(bus, now: _env.Now),
                _prefs.InstallDeviceId(), new ClipCutter().Cut, watch: _model.Watch);
            _service.Start();
        }
        // The switch lists the earlier screens explicitly. Every other kind falls to the viewer
        // detail arm, which reads SelectedCamera.Value with the null-forgiving operator.
        Content = screen switch
        {
            CameraScreenKind.ModePicker => Column(
                Button("Camera: record this PC's camera", () => _model.SetMode(AppMode.Camera)),
                Button("Viewer: watch the venue's cameras", () => _model.SetMode(AppMode.Viewer))),
            CameraScreenKind.SignIn => Column(
                Text("Sign in with the venue's account to add cameras."),
                Button("Continue", _model.SignInCompleted), Button("Skip", _model.SkipSignIn)),
            CameraScreenKind.Pair => PairView(repair: false),
            CameraScreenKind.Repair => PairView(repair: true),
            CameraScreenKind.Permission => Column(
                Text("Camera access is turned off for this app in Windows privacy settings."),
                Button("Open settings", () => Process.Start(new ProcessStartInfo("ms-settings:privacy-webcam") { UseShellExecute = true })),
                Button("Check again", Render)),
            CameraScreenKind.Camera => CameraView(),
            CameraScreenKind.ViewerList => ViewerList(),
            _ => ViewerDetail(_model.SelectedCamera.Value!),
        };
    }

    /// <summary>Pairing with the bridge by its PIN, then the fingerprint compared with the bridge PC.</summary>
    private StackPanel PairView(bool repair)
    {
        var state = _model.Pair.Value;
        var host = new TextBox { Text = _model.Bridge.Value?.Host ?? "" };
        // The port box is left empty when no bridge is stored or its port is 0 or less.
        var port = new TextBox { Text = (_model.Bridge.Value?.Port ?? 0) is var p and > 0 ? p.ToString() : "" };
        var pin = new TextBox();
        var panel = Column(Text(repair ? "The bridge's certificate changed: pair again." : "Pair with the venue's bridge."),
            Text("Host"), host, Text("Port"), port, Text("PIN"), pin,
            Button("Pair", async () => await _model.PairBridge(host.Text.Trim(), int.TryParse(port.Text, out var n) ? n : 0, pin.Text.Trim())));
        if (state.Busy) panel.Children.Add(Text("Pairing…"));
        if (state.Error is { } error) panel.Children.Add(Text("Pairing failed: " + error));
        if (state.Confirm is { } confirm)
        {
            panel.Children.Add(Text("Does the bridge PC show this fingerprint? " + confirm.ShortFingerprint));
            panel.Children.Add(Button("Yes, it matches", async () => await _model.ConfirmBridgeFingerprint(true)));
            panel.Children.Add(Button("No", async () => await _model.ConfirmBridgeFingerprint(false)));
        }
        // The last row depends on the case: a repair offers Cancel, camera mode offers Skip
        // pairing, and a viewer gets an empty text, so a viewer cannot skip pairing here.
        panel.Children.Add(repair ? Button("Cancel", _model.CancelRepair)
            : _model.Mode.Value == AppMode.Camera ? Button("Skip pairing", _model.SkipPairing) : Text(""));
        return panel;
    }

    /// <summary>The recorder's status and the settings the model offers.</summary>
    private StackPanel CameraView()
    {
        var settings = _model.Settings.Value;
        var registration = _runtime.Bridge.Value;
        // The whole view is rebuilt on every observable change. A name typed but not yet saved is
        // therefore replaced by settings.Name on the next redraw.
        var name = new TextBox { Text = settings.Name, MinWidth = 200 };
        var audio = new CheckBox { Content = "Record sound", IsChecked = settings.AudioOn, Margin = new Thickness(0, 4, 0, 4) };
        audio.Click += (_, _) => _model.SetAudioOn(audio.IsChecked == true);
        _retryText = Text(RetryText());
        var panel = Column(
            Text(_runtime.Recording.Value ? "Recording" : "Not recording"),
            Text(_runtime.LastError.Value is { } error ? "Error: " + error : ""), _retryText,
            Text(_model.Bridge.Value is null ? "No bridge paired" : registration.Online ? "Registered with the bridge" : "Bridge offline"),
            Text(registration.Error is { } refused ? "Registration: " + refused : ""),
            Text(CameraAppModel.VideoStatusOf(registration) is { } video ? "Video: " + video : ""),
            Text($"Storage: {Formats.Bytes(_runtime.BytesUsed.Value)} of {Formats.Bytes(_runtime.LimitBytes.Value)}"),
            Text("Cameras on this PC: " + string.Join(", ", _runtime.AvailableDevices.Value.Select(d => d.Name))),
            Button(_prefs.RecordingOn ? "Stop recording" : "Start recording", () => { _model.SetRecording(!_prefs.RecordingOn); Render(); }),
            new StackPanel { Orientation = Orientation.Horizontal, Children = { Text("Name  "), name, Button("Save", () => _model.SetName(name.Text.Trim())) } },
            LensChoice(settings),
            Choice("Segment", settings.Segment, _model.SetSegment), Choice("Quality", settings.Quality, _model.SetQuality),
            Choice("Archive", settings.Archive, _model.SetArchive), Choice("Frame rate", settings.Fps, _model.SetFps),
            Choice("Bitrate", settings.BitrateMode, _model.SetBitrateMode), Choice("Motion", settings.MotionMode, _model.SetMotionMode),
            audio, Text($"The archive holds about {Formats.EstimatedArchiveHours(settings)} h of video."),
            Button("Apply settings", _model.RequestRestart));
        if (_wifi.Weak.Value) panel.Children.Add(Text($"Weak Wi-Fi signal ({_wifi.Rssi} dBm): recording may stall."));
        if (_model.ShowCertChanged) panel.Children.Add(Button("The bridge's certificate changed: pair again", _model.RepairBridge));
        panel.Children.Add(_model.Bridge.Value is null ? Button("Pair with a bridge", _model.OpenPairing) : Button("Unpair", _model.UnpairBridge));
        return panel;
    }

    /// <summary>
    /// The remaining time is the told delay minus the milliseconds elapsed since it was told,
    /// floored at 0 and divided by 1000 using integer division. For example, a delay of 5000 ms
    /// with 1800 ms elapsed gives 3200 / 1000 = 3 s. With no delay, the text is empty.
    /// </summary>
    private string RetryText() => _runtime.RetryingInMs.Value is { } delay
        ? $"Retrying in {Math.Max(0, delay - (Environment.TickCount64 - _retrySince)) / 1000} s" : "";

    /// <summary>The lens: the cameras found on this PC by their ids, or the lens kinds while none is found.</summary>
    private StackPanel LensChoice(CameraSettings settings)
    {
        var devices = _runtime.AvailableDevices.Value;
        // With no devices found, the lens is picked from the lens-kind enum through Choice.
        if (devices.Count == 0) return Choice("Lens", settings.Lens, lens => _model.SetLens(lens));
        var box = new ComboBox { ItemsSource = devices, DisplayMemberPath = nameof(CameraDeviceInfo.Name), MinWidth = 120,
            SelectedItem = devices.FirstOrDefault(d => d.Id == _prefs.DeviceId) };
        // Picking a device stores both its lens kind and its id.
        box.SelectionChanged += (_, _) => { if (box.SelectedItem is CameraDeviceInfo device) _model.SetLens(device.Lens, device.Id); };
        return new StackPanel { Orientation = Orientation.Horizontal, Children = { Text("Camera  "), box } };
    }

    /// <summary>The cameras the bridge lists; picking one opens its recordings.</summary>
    private StackPanel ViewerList()
    {
        var viewer = _model.Viewer.Value;
        var panel = Column(Button("Refresh", async () => await _model.RefreshCamerasAsync()),
            Text(viewer.Loading ? "Loading…" : viewer.Error is null ? "" : "The cameras could not be loaded."));
        // A null camera list draws no rows. The Loading and Error texts above it explain why.
        foreach (var camera in viewer.Cameras ?? [])
        {
            var block = CameraAppModel.ViewerBlockOf(camera);
            // An empty camera name falls back to the camera id. A non-null block reason is
            // appended to the text and disables the row.
            var row = Button($"{(camera.Name.Length > 0 ? camera.Name : camera.CameraId)} · {(camera.Online ? "online" : "offline")}"
                + (block is null ? "" : " · " + block), async () =>
                {
                    // Setting SelectedCamera triggers a redraw into viewer detail, and the
                    // recordings load after it.
                    _model.SelectedCamera.Value = camera;
                    await _model.LoadRecordingsAsync(camera.CameraId);
                });
            row.IsEnabled = block is null;
            panel.Children.Add(row);
        }
        if (_model.ShowCertChanged) panel.Children.Add(Button("The bridge's certificate changed: pair again", _model.RepairBridge));
        panel.Children.Add(Button("Unpair", _model.UnpairBridge));
        return panel;
    }

    /// <summary>A camera's live picture and recordings; a recording is fetched over the pinned bridge and played.</summary>
    private StackPanel ViewerDetail(CameraDto camera)
    {
        // A different camera stops the old stream and starts a new one on a fresh Image. ShowLive
        // is started without being awaited and runs until its token is cancelled.
        if (_liveCamera != camera.CameraId)
        {
            StopLive();
            _liveCamera = camera.CameraId;
            _livePicture = new Image { Height = 360 };
            _live = new CancellationTokenSource();
            _ = ShowLive(camera.CameraId, _livePicture, _live.Token);
        }
        else (_livePicture!.Parent as Panel)?.Children.Remove(_livePicture);
        // Manual loaded behavior means playback starts only through the explicit Play call below.
        var player = new MediaElement { LoadedBehavior = MediaState.Manual, Height = 360 };
        var failed = Text("");
        var panel = Column(Button("Back to the cameras", () => _model.SelectedCamera.Value = null),
            Text(camera.Name.Length > 0 ? camera.Name : camera.CameraId), _livePicture, Text("Recordings"), player, failed);
        foreach (var segment in _model.Recordings.Value)
            panel.Children.Add(Button($"{DateTimeOffset.FromUnixTimeMilliseconds(segment.StartMs).LocalDateTime:g} · {segment.DurMs / 1000} s",
                async () =>
                {
                    // Without a paired bridge or a URL for the segment, the click does nothing.
                    if (_model.Bridge.Value is not { } bridge || _model.SegmentUrl(camera.CameraId, segment.File) is not { } url) return;
                    failed.Text = "";
                    // A bridge that doesn't answer or refuses the recording says so under the player.
                    try
                    {
                        using var request = new HttpRequestMessage(HttpMethod.Get, url);
                        request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + bridge.Token);
                        // Each fetch uses a client from the bridge with a two-minute timeout.
                        // EnsureSuccessStatusCode turns a refused request into an exception, which
                        // is caught below.
                        using var http = bridge.Client(TimeSpan.FromMinutes(2), _model.Watch);
                        using var response = await http.SendAsync(request);
                        response.EnsureSuccessStatusCode();
                        // The whole recording is read into memory and written to a temp file named
                        // after the segment. Fetching the same segment again overwrites that file.
                        var file = Path.Combine(Path.GetTempPath(), "garvora-" + segment.File);
                        await File.WriteAllBytesAsync(file, await response.Content.ReadAsByteArrayAsync());
                        player.Source = new Uri(file);
                        player.Play();
                    }
                    catch (Exception e) { failed.Text = "The recording could not be fetched: " + e.Message; }
                }));
        return panel;
    }

    /// <summary>The camera's MJPEG stream from the bridge, each frame shown as it comes; a stream
    /// that ends or fails is opened again until the screen closes.</summary>
    private async Task ShowLive(string cameraId, Image picture, CancellationToken ct)
    {
        // The loop rechecks the bridge and the live URL on each attempt. Unpairing therefore ends
        // the loop just as cancellation does.
        while (!ct.IsCancellationRequested && _model.Bridge.Value is { } bridge && _model.LiveUrl(cameraId) is { } url)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + bridge.Token);
                using var http = bridge.Client(TimeSpan.FromSeconds(10), _model.Watch);
                // ResponseHeadersRead returns as soon as the headers arrive, so the open-ended
                // MJPEG body can be read as a stream.
                using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
                // Frames are read only from a successful response whose content type yields a
                // boundary. Anything else falls through to the two-second wait and another
                // attempt.
                if (response.IsSuccessStatusCode
                    && MjpegStreamReader.BoundaryOf(response.Content.Headers.ContentType?.ToString()) is { } boundary)
                {
                    await using var stream = await response.Content.ReadAsStreamAsync(ct);
                    // Cancelling disposes the stream, which unblocks a NextFrame call stuck in a
                    // read. The IO or disposed exception this causes is swallowed by the filter
                    // below.
                    using var closing = ct.Register(stream.Dispose);
                    var reader = new MjpegStreamReader(stream, boundary);
                    // NextFrame reads synchronously, so the loop runs on a pool thread rather than
                    // the UI thread.
                    await Task.Run(() =>
                    {
                        while (reader.NextFrame() is { } jpeg)
                        {
                            var frame = new BitmapImage();
                            frame.BeginInit();
                            // OnLoad decodes the JPEG during EndInit, and Freeze makes the bitmap
                            // usable on the UI thread even though it was created on a pool thread.
                            frame.CacheOption = BitmapCacheOption.OnLoad;
                            frame.StreamSource = new MemoryStream(jpeg);
                            frame.EndInit();
                            frame.Freeze();
                            Dispatcher.BeginInvoke(() => picture.Source = frame);
                        }
                    }, ct);
                }
            }
            catch (Exception e) when (e is HttpRequestException or IOException or OperationCanceledException or ObjectDisposedException) { }
            // The two-second pause between attempts also ends the loop when the token is
            // cancelled.
            try { await Task.Delay(TimeSpan.FromSeconds(2), ct); }
            catch (OperationCanceledException) { return; }
        }
    }

    private void StopLive()
    {
        // StopLive cancels the token and clears the camera id. A later ViewerDetail, even for the
        // same camera, then opens a new stream with a new Image.
        _live?.Cancel();
        _live = null;
        _liveCamera = null;
    }

    private static StackPanel Column(params UIElement[] children)
    {
        var panel = new StackPanel { Margin = new Thickness(24), MaxWidth = 560, HorizontalAlignment = HorizontalAlignment.Left };
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    private static TextBlock Text(string text) => new() { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4) };

    private static Button Button(string text, Action click)
    {
        var button = new Button { Content = text, Margin = new Thickness(0, 4, 0, 4), HorizontalAlignment = HorizontalAlignment.Left };
        button.Click += (_, _) => click();
        return button;
    }

    private static StackPanel Choice<T>(string label, T value, Action<T> set) where T : struct, Enum
    {
        // Choice offers every value of the enum. The type check skips a cleared selection, so set
        // is only called with a real value.
        var box = new ComboBox { ItemsSource = Enum.GetValues<T>(), SelectedItem = value, MinWidth = 120 };
        box.SelectionChanged += (_, _) => { if (box.SelectedItem is T chosen) set(chosen); };
        return new StackPanel { Orientation = Orientation.Horizontal, Children = { Text(label + "  "), box } };
    }

    public void Dispose()
    {
        _tick.Stop();
        StopLive();
        _wifi.Dispose();
        _model.Dispose();
        // Dispose blocks for at most five seconds on the service's asynchronous disposal and
        // returns after that even if it has not finished.
        _service?.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(5));
    }
}
