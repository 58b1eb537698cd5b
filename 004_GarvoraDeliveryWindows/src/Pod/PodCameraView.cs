using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Garvora.UI.Controls;
using Microsoft.Win32;

namespace Garvora.Delivery.Windows.Pod;

/// <summary>
/// Camera + still + "Retake" + "From file" states for the delivery photo. Does not save
/// the file — the host takes the bytes from <see cref="PhotoTaken"/>.
/// </summary>
public sealed class PodCameraView : UserControl
{
    /// <summary>Device settings page where the operator turns camera access back on.</summary>
    public const string CameraSettingsUri = "ms-settings:privacy-webcam";

    /// <summary>
    /// The camera is owned by this view for its whole life; every start is paired with a stop
    /// through the generation counter rather than by disposing it.
    /// </summary>
    private readonly PodCamera _camera = new();

    private readonly Image _preview;
    private readonly Image _photo;
    private readonly TextBlock _message;
    private readonly Button _openSettings;
    private readonly StackPanel _messageBox;
    private readonly Button _shutter;
    private readonly Button _fromFile;
    private readonly Button _retake;
    private readonly TextBlock _note;

    /// <summary>The written preview bitmap; reallocated only when the camera size changes.</summary>
    private WriteableBitmap? _bitmap;

    /// <summary>Dispatch latch: 0 = idle, 1 = a dispatch is queued.</summary>
    private int _uiPending;

    /// <summary>Bumped by every camera start/stop; a start that comes back stale stops itself.</summary>
    private int _generation;

    /// <summary>While set, the shutter and "From file" are inert — one capture at a time.</summary>
    private bool _busy;

    private string _shutterText = "Take photo";
    private string _fromFileText = "From file";
    private string _retakeText = "Retake";
    private string _openSettingsText = "Open settings";
    private string _noCameraText = "No camera found. Attach a photo from a file.";
    private string _noAccessText = "Camera access is turned off for this app in Windows privacy settings.";
    private string _unavailableText = "The camera could not be opened. Close other apps using it or attach a photo from a file.";
    private string _fileErrorText = "This image could not be opened.";
    private string _fileDialogTitle = "Photo of the delivery";
    private string _fileFilterName = "Images";

    /// <summary>Builds the view; the camera starts when it is loaded.</summary>
    public PodCameraView()
    {
        // The preview and the still share one cell of the stage grid; SetState makes at most one
        // of them visible at a time.
        _preview = new Image { Stretch = Stretch.Uniform };
        _photo = new Image { Stretch = Stretch.Uniform, Visibility = Visibility.Collapsed };
        _message = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.White,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 12),
        };
        _openSettings = new Button { MinHeight = 40, HorizontalAlignment = HorizontalAlignment.Center };
        // Message and settings button sit above the images in the same cell, so an error state
        // covers the black stage.
        _messageBox = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(24),
            Visibility = Visibility.Collapsed,
        };
        _shutter = new Button { MinHeight = 44, MinWidth = 120 };
        _fromFile = new Button { MinHeight = 44, Margin = new Thickness(8, 0, 0, 0) };
        _retake = new Button { MinHeight = 44, Visibility = Visibility.Collapsed };
        _note = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 0),
            Visibility = Visibility.Collapsed,
        };

        _shutter.TestId("pod-shutter");
        _shutter.SetResourceReference(StyleProperty, "Garvora.Style.PrimaryButton");
        // Disabled until the first Live frame is painted, so a tap can never reach ShootAsync
        // without a frame to encode.
        _shutter.IsEnabled = false;
        _shutter.Click += async (_, _) => await ShootAsync();
        _fromFile.Click += async (_, _) => await PickFromFileAsync();
        _retake.Click += async (_, _) => await RetakeAsync();
        _openSettings.Click += (_, _) => OpenSettings();

        _messageBox.Children.Add(_message);
        _messageBox.Children.Add(_openSettings);

        var stage = new Grid
        {
            Background = Brushes.Black,
            MinHeight = 220,
            ClipToBounds = true,
        };
        stage.Children.Add(_preview);
        stage.Children.Add(_photo);
        stage.Children.Add(_messageBox);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 8, 0, 0),
        };
        buttons.Children.Add(_shutter);
        buttons.Children.Add(_retake);
        buttons.Children.Add(_fromFile);

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(buttons, 1);
        Grid.SetRow(_note, 2);
        root.Children.Add(stage);
        root.Children.Add(buttons);
        root.Children.Add(_note);
        Content = root;

        ApplyTexts();
        _camera.FrameArrived += OnFrame;
        // A view reloaded while holding a photo keeps the still; only an empty view reopens the
        // camera.
        Loaded += async (_, _) =>
        {
            if (Photo is null && State != PodCameraState.Live)
                await StartCameraAsync();
        };
        // Leaving the tree releases the device; the generation bump inside also cancels a start
        // that is still awaiting.
        Unloaded += async (_, _) => await StopCameraAsync();
    }

    /// <summary>
    /// Raised after each shot and after each accepted file with the JPEG bytes. The view
    /// writes no file.
    /// </summary>
    public event Action<byte[]>? PhotoTaken;

    /// <summary>Raised by <see cref="RetakeAsync"/> after it has dropped the photo and before the camera opens again.</summary>
    public event Action? PhotoCleared;

    /// <summary>Raised whenever the visible state changes (<see cref="Photo"/> may have been set by then).</summary>
    public event Action<PodCameraState>? StateChanged;

    /// <summary>The JPEG bytes of the current photo, or <c>null</c> while there is none.</summary>
    public byte[]? Photo { get; private set; }

    /// <summary>Localised caption on the shutter button (default "Take photo").</summary>
    public string ShutterText
    {
        get => _shutterText;
        set { _shutterText = value; ApplyTexts(); }
    }

    /// <summary>Localised caption on the "from file" button (default "From file").</summary>
    public string FromFileText
    {
        get => _fromFileText;
        set { _fromFileText = value; ApplyTexts(); }
    }

    /// <summary>Localised caption on the retake button (default "Retake").</summary>
    public string RetakeText
    {
        get => _retakeText;
        set { _retakeText = value; ApplyTexts(); }
    }

    /// <summary>Localised caption on the button that opens the privacy settings (default "Open settings").</summary>
    public string OpenSettingsText
    {
        get => _openSettingsText;
        set { _openSettingsText = value; ApplyTexts(); }
    }

    /// <summary>Localised text shown when the host has no camera device (default English).</summary>
    public string NoCameraText
    {
        get => _noCameraText;
        set { _noCameraText = value; ApplyTexts(); }
    }

    /// <summary>Localised text shown when camera access is denied (default English).</summary>
    public string NoAccessText
    {
        get => _noAccessText;
        set { _noAccessText = value; ApplyTexts(); }
    }

    /// <summary>Localised text shown when the camera cannot be opened for any other reason (default English).</summary>
    public string UnavailableText
    {
        get => _unavailableText;
        set { _unavailableText = value; ApplyTexts(); }
    }

    /// <summary>Localised note shown when an attached file is not a decodable picture (default English).</summary>
    public string FileErrorText
    {
        get => _fileErrorText;
        set => _fileErrorText = value;
    }

    /// <summary>Localised title of the "from file" dialog (default "Photo of the delivery").</summary>
    public string FileDialogTitle
    {
        get => _fileDialogTitle;
        set => _fileDialogTitle = value;
    }

    /// <summary>Localised name of the file-type group in the "from file" dialog (default "Images").</summary>
    public string FileFilterName
    {
        get => _fileFilterName;
        set => _fileFilterName = value;
    }

    /// <summary>The current visible state.</summary>
    public PodCameraState State { get; private set; }

    /// <summary>
    /// Starts the host camera and shows the live preview. Does <b>not</b> set
    /// <see cref="Photo"/>. If a photo is taken while the camera opens, the start is
    /// dropped. The host camera is opened asynchronously, so this does not block the window.
    /// </summary>
    public async Task StartCameraAsync()
    {
        // Captured before the await; any start, stop, retake or accept that runs meanwhile changes
        // _generation and marks this start stale.
        int gen = ++_generation;
        SetState(PodCameraState.Starting);
        PodCameraError error;
        try
        {
            error = await _camera.StartAsync();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A fault opening the camera degrades to the "couldn't be opened" state — only
            // OutOfMemoryException is left to propagate.
            error = PodCameraError.Unavailable;
        }

        // Photo is checked too because AcceptAsync can set it while the camera was opening.
        if (gen != _generation || Photo is not null)
        {
            // A Retake / AcceptAsync / StopCameraAsync ran while StartAsync was awaited: this start is
            // stale. Release the camera if nobody has; if someone has, that one owns the device and
            // its own start will re-evaluate. Either way don't touch State.
            if (gen == _generation)
                await _camera.StopAsync();
            return;
        }

        // Any error value other than the three named ones ends up as Unavailable.
        SetState(error switch
        {
            PodCameraError.None => PodCameraState.Live,
            PodCameraError.NoCamera => PodCameraState.NoCamera,
            PodCameraError.NoAccess => PodCameraState.NoAccess,
            _ => PodCameraState.Unavailable,
        });
    }

    /// <summary>
    /// Stops the host camera. A <c>Live</c> or <c>Starting</c> view goes back to
    /// <c>Starting</c>; any other state is kept.
    /// </summary>
    public async Task StopCameraAsync()
    {
        // Invalidates any start still in flight before the device is released.
        _generation++;
        await _camera.StopAsync();
        // Error and Taken states stay visible after a stop so their message or still is not lost.
        if (State is PodCameraState.Live or PodCameraState.Starting)
            SetState(PodCameraState.Starting);
    }

    /// <summary>
    /// Drops the current photo and brings the camera back up.
    /// </summary>
    public async Task RetakeAsync()
    {
        // Photo is cleared before StartCameraAsync so the start is not judged stale by its Photo
        // check.
        Photo = null;
        _photo.Source = null;
        _note.Visibility = Visibility.Collapsed;
        PhotoCleared?.Invoke();
        await StartCameraAsync();
    }

    /// <summary>
    /// Attach an existing picture in place of a live capture: pick a file, decode it
    /// (orientation, size), re-encode it as JPEG and take that as the photo exactly as
    /// a snap would. Returns <c>false</c> when the dialog is cancelled or the file will not
    /// decode; the photo is unchanged then and the view keeps its current state.
    /// </summary>
    public async Task<bool> PickFromFileAsync()
    {
        // A shot or another pick is in progress; the dialog is not opened at all.
        if (_busy)
            return false;

        var dialog = new OpenFileDialog
        {
            Title = _fileDialogTitle,
            Filter = _fileFilterName + "|" + PodPhotoCapture.FilePattern,
            CheckFileExists = true,
            Multiselect = false,
        };
        // Owned by the host window so the dialog stays modal above it; null or false both count as
        // cancel.
        if (dialog.ShowDialog(Window.GetWindow(this)) != true)
            return false;

        // Set only after the dialog closes, so the dialog itself does not hold the view busy.
        _busy = true;
        try
        {
            var jpeg = await PodPhotoCapture.FromFileAsync(dialog.FileName);
            if (jpeg is null)
            {
                // The photo and state are untouched; only the inline note tells the driver the
                // pick failed.
                ShowNote(_fileErrorText);
                return false;
            }

            await AcceptAsync(jpeg);
            return true;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Encodes the current preview frame off the UI thread and takes it as the photo.
    /// The encode runs the frame buffer through the JPEG encoder at up to 1280 px; the
    /// host sees the bytes only from <see cref="PhotoTaken"/>.
    /// </summary>
    private async Task ShootAsync()
    {
        // The frame is taken as a snapshot here; frames arriving during the encode do not change
        // what is saved.
        if (_busy || State != PodCameraState.Live || _camera.LastFrame is not { } frame)
            return;

        _busy = true;
        // Disabled at once so a double tap cannot queue a second encode; OnFrame also checks _busy
        // before re-enabling.
        _shutter.IsEnabled = false;
        try
        {
            byte[] jpeg;
            try
            {
                jpeg = await Task.Run(() => PodPhotoCapture.FromBgra(
                    frame.Bgra, frame.Width, frame.Height, frame.Stride));
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException
                or NotSupportedException or IOException)
            {
                // Encode failures leave the camera Live so the driver can simply try again.
                ShowNote(_unavailableText);
                _shutter.IsEnabled = true;
                return;
            }

            await AcceptAsync(jpeg);
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Takes a finished JPEG as the photo, however it came in (a live shot or a file attach,
    /// both the same bytes to the host): stop the camera, show the still, then raise
    /// <see cref="PhotoTaken"/>. A failing host callback cannot undo the photo.
    /// </summary>
    private async Task AcceptAsync(byte[] jpeg)
    {
        // Bumped before StopAsync is awaited, so a start finishing during that await already sees
        // itself as stale.
        _generation++; // a camera start still in flight must not revive the preview now
        await _camera.StopAsync();

        // Photo is set before SetState so StateChanged listeners see the new bytes.
        Photo = jpeg;
        // A null decode leaves the still blank but Photo and PhotoTaken still carry the bytes.
        _photo.Source = Decode(jpeg);
        _note.Visibility = Visibility.Collapsed;
        SetState(PodCameraState.Taken);
        // Raised last: the photo and Taken state are already committed, so an exception from a
        // handler cannot roll them back.
        PhotoTaken?.Invoke(jpeg);
    }

    /// <summary>
    /// Decodes the JPEG once into a cached, frozen bitmap for the still; <c>null</c> when
    /// the bytes will not decode.
    /// </summary>
    private static BitmapImage? Decode(byte[] jpeg)
    {
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole stream during EndInit, so the MemoryStream is not needed
            // afterwards.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = new MemoryStream(jpeg);
            bitmap.EndInit();
            // Frozen so the bitmap is immutable and can be shared without binding to one
            // dispatcher.
            bitmap.Freeze();
            return bitmap;
        }
        catch (Exception ex) when (ex is NotSupportedException or FileFormatException
            or IOException or ArgumentException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>Applies the visible state: image, message, buttons.</summary>
    private void SetState(PodCameraState s)
    {
        State = s;
        bool taken = s == PodCameraState.Taken;
        _photo.Visibility = taken ? Visibility.Visible : Visibility.Collapsed;
        _preview.Visibility = s == PodCameraState.Live ? Visibility.Visible : Visibility.Collapsed;
        if (s != PodCameraState.Live)
        {
            // Leaving Live drops the preview bitmap; the next Live frame allocates a fresh one.
            _preview.Source = null;
            _bitmap = null;
        }

        _retake.Visibility = taken ? Visibility.Visible : Visibility.Collapsed;
        _shutter.Visibility = taken ? Visibility.Collapsed : Visibility.Visible;
        // Every state change disables the shutter; only a painted Live frame in OnFrame turns it
        // back on.
        _shutter.IsEnabled = false; // Live re-enables it on the first frame
        _fromFile.Visibility = taken ? Visibility.Collapsed : Visibility.Visible;

        var text = s switch
        {
            PodCameraState.NoCamera => _noCameraText,
            PodCameraState.NoAccess => _noAccessText,
            PodCameraState.Unavailable => _unavailableText,
            _ => null,
        };
        // States with no message collapse the whole message box, including the settings button.
        _message.Text = text ?? string.Empty;
        _messageBox.Visibility = text is null ? Visibility.Collapsed : Visibility.Visible;
        _openSettings.Visibility = s == PodCameraState.NoAccess ? Visibility.Visible : Visibility.Collapsed;

        StateChanged?.Invoke(s);
    }

    /// <summary>Shows a small inline note under the preview (not an exception surface).</summary>
    private void ShowNote(string text)
    {
        _note.Text = text;
        _note.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Puts the four localised captions (and their accessible names) on the buttons and
    /// refreshes the message of an error state.
    /// </summary>
    private void ApplyTexts()
    {
        void Set(Button b, string text)
        {
            b.Content = text;
            AutomationProperties.SetName(b, text);
        }

        Set(_shutter, _shutterText);
        Set(_fromFile, _fromFileText);
        Set(_retake, _retakeText);
        Set(_openSettings, _openSettingsText);
        // Re-running SetState refreshes the visible error text after a caption setter; it also
        // raises StateChanged again.
        if (State is PodCameraState.NoCamera or PodCameraState.NoAccess or PodCameraState.Unavailable)
            SetState(State);
    }

    /// <summary>Opens the camera privacy page in Settings.</summary>
    private static void OpenSettings()
    {
        try
        {
            // UseShellExecute is required for a protocol URI; the returned process handle is
            // disposed immediately.
            using var process = Process.Start(new ProcessStartInfo(CameraSettingsUri) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // No handler for the URI or the protocol handler refused it; the button stays
            // available for the next tap.
        }
    }

    /// <summary>
    /// Copies the camera frame into the preview bitmap, which exists only while the view is
    /// <see cref="PodCameraState.Live"/>: one is allocated per frame size and every later frame
    /// is written in place (<see cref="WriteableBitmap.WritePixels(Int32Rect, Array, int, int)"/>),
    /// so the steady state allocates nothing per frame. The latch keeps one pending dispatch;
    /// frames that arrive while it is queued are dropped.
    /// </summary>
    private void OnFrame(PodFrame f)
    {
        // Runs on the camera's thread; the exchange lets only the first frame since the last paint
        // schedule a dispatch.
        if (Interlocked.Exchange(ref _uiPending, 1) == 1)
            return; // a dispatch is already queued

        Dispatcher.BeginInvoke(() =>
        {
            try
            {
                // Frames that land after a shot or stop are discarded so they do not recreate the
                // preview.
                if (State != PodCameraState.Live)
                    return;

                if (_bitmap is null || _bitmap.PixelWidth != f.Width || _bitmap.PixelHeight != f.Height)
                {
                    // Bgr32 matches the frame layout, so the bytes are written as is without
                    // conversion.
                    _bitmap = new WriteableBitmap(f.Width, f.Height, 96, 96, PixelFormats.Bgr32, null);
                    _preview.Source = _bitmap;
                }

                // The frame's own stride is used, so padded rows copy correctly; f.Bgra must hold
                // at least Stride × Height bytes.
                _bitmap.WritePixels(new Int32Rect(0, 0, f.Width, f.Height), f.Bgra, f.Stride, 0);

                if (!_busy) _shutter.IsEnabled = true;
            }
            finally
            {
                // Released in finally so a failed write does not leave the latch set and stop the
                // preview for good.
                Volatile.Write(ref _uiPending, 0);
            }
        });
    }
}
