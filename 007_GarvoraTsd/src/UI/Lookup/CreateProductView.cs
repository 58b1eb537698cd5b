/*
 * Builds the catalog screens shown for an unknown code: a card for creating a product, a search
 * list for attaching the code to an existing card, a live camera view for the product photo, and a
 * JPEG codec for that photo. CreateProductView keeps a CreateProductForm and switches its single
 * host between the form it builds and a PhotoCaptureView. A captured or picked image goes through
 * PhotoCodec.Encode and is stored on the form as bytes, and RenderPhoto decodes those bytes back
 * to draw the preview. AttachView redraws its list from an AttachModel after every query change,
 * and again before and after each pick. Both views report success only by calling onDone with the
 * CatalogOutcome.Done their model returns.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Garvora.Scan.Windows.Camera;
using Garvora.Tsd.Lookup;
using Garvora.Tsd.Shell;
using Garvora.Tsd.Strings;
using Garvora.Tsd.UI.Common;
using Garvora.UI.Controls;

namespace Garvora.Tsd.UI.Lookup;

/// <summary>Карточка создания. Фото — настоящая камера: тот же <see cref="WindowsCamera"/>,
/// что сканирует штрихкоды.</summary>
internal sealed class CreateProductView : UserControl
{
    readonly TsdOperationContext _ctx;
    readonly CreateProductForm _form;
    readonly Action _onClose;
    readonly Action<CatalogOutcome.Done> _onDone;
    /// <summary>
    /// The view's only content slot. It holds either the cached form or the camera view, so
    /// switching between them never rebuilds the form.
    /// </summary>
    readonly ContentControl _host = new() { IsTabStop = false };
    /// <summary>
    /// These error lines start empty and are collapsed in BuildForm. UpdateErrors later fills their
    /// text and toggles their visibility from the form's state.
    /// </summary>
    readonly TextBlock _nameError = LookupUi.Colored("", 0xFFDC2626), _priceError = LookupUi.Colored("", 0xFFDC2626), _error = LookupUi.Colored("", 0xFFDC2626, "tsd-new-error");
    readonly WrapPanel _units = new();
    readonly StackPanel _photo = new();
    readonly LoadingButton _save = new();
    /// <summary>
    /// Built on the first ShowForm and then reused, so typed text, the chosen unit and the error
    /// state survive a trip to the camera and back.
    /// </summary>
    UIElement? _formView;

    public CreateProductView(TsdOperationContext ctx, LookupEnv env, string code, GlobalHint hint, Action onClose, Action<CatalogOutcome.Done> onDone)
    {
        // The form is created first because BuildForm reads its current values to fill the fields.
        _ctx = ctx; _form = new CreateProductForm(env, code, hint); _onClose = onClose; _onDone = onDone;
        IsTabStop = false; Content = _host;
        ShowForm();
    }

    void ShowForm()
    {
        _formView ??= BuildForm();
        _host.Content = _formView;
    }

    UIElement BuildForm()
    {
        var panel = new StackPanel { Margin = new Thickness(16) };
        // Connectivity is read once, when the form is built. The chip and the save button's
        // enabled state are not refreshed if the connection changes while the card is open.
        if (!_ctx.Online()) panel.Children.Add(LookupUi.OfflineChip(LookupStrings.NeedsNetwork));

        // Each edit writes straight into the form and recomputes the errors, so the name and price
        // messages follow the typing.
        var name = LookupUi.Field(_ctx, LookupStrings.Name, "tsd-new-name", _form.Name,
            v => { _form.Name = v; UpdateErrors(); });
        panel.Children.Add(name.Panel);
        _nameError.Visibility = Visibility.Collapsed;
        panel.Children.Add(_nameError);

        panel.Children.Add(TsdUx.Caption(LookupStrings.Unit));
        panel.Children.Add(_units);
        RenderUnits();

        var price = LookupUi.Field(_ctx, LookupStrings.PriceField, "tsd-new-price", _form.Price,
            v => { _form.Price = v; UpdateErrors(); });
        price.Panel.Margin = new Thickness(0, 10, 0, 0);
        // Rejects typed input that holds any character other than an ASCII digit, ',' or '.', so
        // either decimal separator can be entered. The text itself is stored on the form exactly
        // as typed.
        price.Box.PreviewTextInput += (_, e) => e.Handled = !e.Text.All(ch => char.IsAsciiDigit(ch) || ch == ',' || ch == '.');
        panel.Children.Add(price.Panel);
        _priceError.Visibility = Visibility.Collapsed;
        panel.Children.Add(_priceError);

        // Category and barcode have no error line of their own, so their setters skip
        // UpdateErrors.
        panel.Children.Add(LookupUi.Field(_ctx, LookupStrings.Category, "tsd-new-category", _form.Category,
            v => _form.Category = v).Panel);
        panel.Children.Add(LookupUi.Field(_ctx, LookupStrings.Barcode, "tsd-new-barcode", _form.Barcode,
            v => _form.Barcode = v).Panel);

        panel.Children.Add(TsdUx.Caption(LookupStrings.Photo));
        panel.Children.Add(_photo);
        RenderPhoto();

        _error.Visibility = Visibility.Collapsed;
        _error.Margin = new Thickness(0, 8, 0, 0);
        panel.Children.Add(_error);

        _save.Label = LookupStrings.Create;
        _save.MinHeight = 48;
        _save.Margin = new Thickness(0, 12, 0, 0);
        // Creating a product needs the network, so the button is disabled when the form is built
        // offline.
        _save.IsEnabled = _ctx.Online();
        AutomationProperties.SetAutomationId(_save, "tsd-new-save");
        AutomationProperties.SetName(_save, LookupStrings.Create);
        _save.Click += async (_, _) => await SaveAsync();
        panel.Children.Add(_save);

        return LookupUi.Scaffold(LookupStrings.CreateProduct, _onClose, LookupUi.Scroll(panel));
    }

    void RenderUnits()
    {
        // The chips are rebuilt on every selection so that only the current unit appears selected.
        // Each click handler captures its own unit.
        _units.Children.Clear();
        foreach (var unit in CreateProductForm.Units)
            _units.Children.Add(TsdUx.Chip(LookupUi.UnitLabel(unit), _form.Unit == unit, "tsd-new-unit-" + unit,
                () => { _form.Unit = unit; RenderUnits(); }));
    }

    void RenderPhoto()
    {
        _photo.Children.Clear();
        // If bytes are present but Decode returns null, control falls through to the plain
        // take-photo button, so an unreadable photo cannot block the card.
        var jpeg = _form.Photo;
        if (jpeg is not null)
        {
            var image = PhotoCodec.Decode(jpeg);
            if (image is not null)
            {
                var preview = new Image { Source = image, Height = 160, HorizontalAlignment = HorizontalAlignment.Left, Stretch = System.Windows.Media.Stretch.Uniform };
                AutomationProperties.SetAutomationId(preview, "tsd-new-photo-preview");
                AutomationProperties.SetName(preview, LookupStrings.Photo);
                _photo.Children.Add(preview);
                // Retake opens the camera again. Remove clears the photo on the form and redraws
                // only this panel.
                _photo.Children.Add(TsdUx.Row(
                    TsdUx.Button(LookupStrings.RetakePhoto, null, Shoot, ButtonKind.Normal),
                    LookupUi.TextButton(LookupStrings.RemovePhoto, null, () => { _form.Photo = null; RenderPhoto(); }, true)));
                return;
            }
        }
        _photo.Children.Add(TsdUx.Button(LookupStrings.TakePhoto, "tsd-new-photo", Shoot, ButtonKind.Normal));
    }

    /// <summary>
    /// Swaps the camera into the host. Cancel returns to the cached form through ShowForm. A taken
    /// photo is stored on the form, the preview is redrawn inside the cached form, and then the
    /// form is shown again.
    /// </summary>
    void Shoot() => _host.Content = new PhotoCaptureView(ShowForm, jpeg =>
    {
        _form.Photo = jpeg;
        RenderPhoto();
        ShowForm();
    });

    void UpdateErrors()
    {
        // The texts are assigned on every call, and visibility alone decides whether a message
        // shows.
        _nameError.Text = LookupStrings.NameRequired;
        _nameError.Visibility = _form.NameMissing ? Visibility.Visible : Visibility.Collapsed;
        _priceError.Text = LookupStrings.PriceRequired;
        _priceError.Visibility = _form.PriceMissing ? Visibility.Visible : Visibility.Collapsed;
        // The automation name is kept equal to the shown text, so UI automation reads the current
        // catalog error.
        _error.Text = _form.Error is { } e ? LookupUi.CatalogErrorText(e) : "";
        AutomationProperties.SetName(_error, _error.Text);
        _error.Visibility = _form.Error is null ? Visibility.Collapsed : Visibility.Visible;
    }

    async Task SaveAsync()
    {
        // The loading flag wraps the await so the button shows progress during the save.
        // UpdateErrors runs after the save so any error it left appears, and onDone fires only
        // when the form returned a result.
        _save.IsLoading = true;
        var done = await _form.SaveAsync();
        _save.IsLoading = false;
        UpdateErrors();
        if (done is not null) _onDone(done);
    }
}

/// <summary>Привязка в каталог к уже существующей карточке по имени.</summary>
internal sealed class AttachView : UserControl
{
    readonly AttachModel _model;
    readonly Action<CatalogOutcome.Done> _onDone;
    readonly StackPanel _list = new();
    readonly TextBlock _error = LookupUi.Colored("", 0xFFDC2626);

    public AttachView(TsdOperationContext ctx, LookupEnv env, string code, Action onClose, Action<CatalogOutcome.Done> onDone)
    {
        _model = new AttachModel(env, code);
        _onDone = onDone;
        IsTabStop = false;

        var stack = new DockPanel { Margin = new Thickness(16), LastChildFill = true };
        var search = new StackPanel();
        search.Children.Add(TsdUx.Text(LookupStrings.UnknownTitle(code), "Garvora.Text.Body", bold: true));
        // Every keystroke sets the model's query and redraws, so the list always reflects the
        // model's current Found, NoResults and Error.
        var query = LookupUi.Field(ctx, LookupStrings.SearchProduct, "tsd-attach-search", "", v => { _model.Query = v; Render(); });
        query.Box.ToolTip = LookupStrings.SearchHint;
        search.Children.Add(query.Panel);
        _error.Visibility = Visibility.Collapsed;
        search.Children.Add(_error);
        DockPanel.SetDock(search, Dock.Top);
        stack.Children.Add(search);
        stack.Children.Add(LookupUi.Scroll(_list));

        Content = LookupUi.Scaffold(LookupStrings.AttachToProduct, onClose, stack);
        // Focus waits for Loaded because the text box cannot take keyboard focus before it is in
        // the visual tree.
        Loaded += (_, _) => query.Box.Focus();
        Render();
    }

    void Render()
    {
        _list.Children.Clear();
        if (_model.NoResults) _list.Children.Add(TsdUx.Text(LookupStrings.NoResults, "Garvora.Text.Body"));
        foreach (var product in _model.Found)
        {
            var line = new StackPanel();
            // The product whose Id equals Busy gets a trailing ellipsis while it is being
            // attached.
            line.Children.Add(TsdUx.Text(product.Name + (_model.Busy == product.Id ? " …" : ""), "Garvora.Text.Body"));
            if (product.Barcodes.Count > 0) line.Children.Add(TsdUx.Caption(string.Join(", ", product.Barcodes)));
            // Captured per item so each card's click handler picks its own product.
            var p = product;
            var btn = TsdUx.CardButton(line, "tsd-attach-item-" + p.Id, p.Name, async () => await PickAsync(p));
            btn.Margin = new Thickness(0, 0, 0, 6);
            // While any pick is running, every card is disabled, so a second pick cannot start
            // alongside it.
            btn.IsEnabled = _model.Busy is null;
            _list.Children.Add(btn);
        }
        _error.Text = _model.Error is { } e ? LookupUi.CatalogErrorText(e) : "";
        _error.Visibility = _model.Error is null ? Visibility.Collapsed : Visibility.Visible;
    }

    async Task PickAsync(TsdProduct p)
    {
        // The pick is started before the first Render so the list can show whatever busy state the
        // model set when the pick began. The Render after the await clears that state and shows
        // any error.
        var task = _model.PickAsync(p);
        Render();
        var done = await task;
        Render();
        if (done is not null) _onDone(done);
    }
}

/// <summary>Живой просмотр камеры <see cref="WindowsCamera"/>: Bgra32 кадр → WriteableBitmap.</summary>
internal sealed class PhotoCaptureView : UserControl
{
    readonly Action<byte[]> _onPhoto;
    readonly WindowsCamera _camera = new();
    readonly Image _preview = new() { Stretch = System.Windows.Media.Stretch.Uniform };
    readonly TextBlock _error = LookupUi.Colored("", 0xFFDC2626);
    /// <summary>
    /// The newest frame, set by the camera event and read by Shoot. Shoot copies the reference
    /// first so it works on one consistent frame.
    /// </summary>
    CameraFrame? _last;
    /// <summary>
    /// Reused across frames and recreated only when the frame size changes.
    /// </summary>
    System.Windows.Media.Imaging.WriteableBitmap? _bitmap;

    public PhotoCaptureView(Action onCancel, Action<byte[]> onPhoto)
    {
        _onPhoto = onPhoto;
        IsTabStop = false;
        AutomationProperties.SetAutomationId(_preview, "tsd-photo-preview");
        AutomationProperties.SetName(_preview, LookupStrings.Photo);

        var viewport = new Grid { Background = System.Windows.Media.Brushes.Black, MinHeight = 300 };
        viewport.Children.Add(_preview);
        _error.Margin = new Thickness(16);
        _error.Visibility = Visibility.Collapsed;
        viewport.Children.Add(_error);

        var shoot = TsdUx.Button(LookupStrings.Shoot, "tsd-photo-shoot", Shoot, ButtonKind.Primary);
        var file = TsdUx.IconButton("\uE8E5", LookupStrings.Photo, "tsd-photo-file", PickFile);
        file.Margin = new Thickness(8, 0, 0, 0);
        var actions = TsdUx.Row(shoot, file);
        actions.Margin = new Thickness(16);

        var dock = new DockPanel();
        DockPanel.SetDock(actions, Dock.Bottom);
        dock.Children.Add(actions);
        dock.Children.Add(viewport);
        Content = LookupUi.Scaffold(LookupStrings.Photo, onCancel, dock);

        // The frame is stored at once, and drawing is posted to the dispatcher because the bitmap
        // and image belong to the UI thread.
        _camera.FrameArrived += f => { _last = f; Dispatcher.BeginInvoke(() => Draw(f)); };
        Loaded += async (_, _) =>
        {
            // Starts as Unavailable so an exception thrown by StartAsync is reported like any other
            // start failure instead of leaving the screen blank.
            var result = CameraError.Unavailable;
            try { result = await _camera.StartAsync(); }
            catch (Exception) { }
            // NoAccess gets its own message. Any other result, including a thrown exception, shows
            // the unavailable message.
            if (result != CameraError.None)
            {
                _error.Text = result == CameraError.NoAccess
                    ? Garvora.Scan.Windows.Strings.ScanStrings.CameraNoAccess
                    : Garvora.Scan.Windows.Strings.ScanStrings.CameraUnavailable;
                _error.Visibility = Visibility.Visible;
            }
        };
        // Stops the camera when the view leaves the tree, for example when ShowForm puts the form
        // back into the host.
        Unloaded += async (_, _) => await _camera.StopAsync();
    }

    void Draw(CameraFrame f)
    {
        // For example, a 1280×720 stream that switches to 640×480 gets a new bitmap, and the
        // preview is pointed at it.
        if (_bitmap is null || _bitmap.PixelWidth != f.Width || _bitmap.PixelHeight != f.Height)
        {
            _bitmap = new System.Windows.Media.Imaging.WriteableBitmap(f.Width, f.Height, 96, 96,
                System.Windows.Media.PixelFormats.Bgra32, null);
            _preview.Source = _bitmap;
        }
        // Copies the whole frame buffer into the bitmap, using the frame's own stride per row.
        _bitmap.WritePixels(new Int32Rect(0, 0, f.Width, f.Height), f.Bgra, f.Stride, 0);
    }

    void Shoot()
    {
        var frame = _last;
        if (frame is null) return; // кадр ещё не пришёл — снимать нечего
        // Wraps the last frame's BGRA buffer at 96 dpi and hands it to the codec, so the photo is
        // exactly what the preview last showed.
        var image = System.Windows.Media.Imaging.BitmapSource.Create(frame.Width, frame.Height, 96, 96,
            System.Windows.Media.PixelFormats.Bgra32, null, frame.Bgra, frame.Stride);
        _onPhoto(PhotoCodec.Encode(image));
    }

    /// <summary>Фолбэк: фото с диска; битый файл не убивает экран.</summary>
    void PickFile()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "JPEG, PNG|*.jpg;*.jpeg;*.png;*.bmp;*.webp|*|*.*",
        };
        // A cancelled dialog leaves the camera view unchanged.
        if (dialog.ShowDialog() != true) return;
        try
        {
            var image = new System.Windows.Media.Imaging.BitmapImage();
            image.BeginInit();
            // OnLoad reads the whole file during EndInit, so decoding errors are raised inside
            // this try and the file is not held open afterwards.
            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            image.UriSource = new Uri(dialog.FileName);
            image.EndInit();
            _onPhoto(PhotoCodec.Encode(image));
        }
        catch (Exception e) when (e is IOException or FileFormatException or NotSupportedException or UriFormatException or InvalidOperationException)
        {
            // The load error's message is shown in the camera view's error line, and the screen
            // stays open.
            _error.Text = e.Message;
            _error.Visibility = Visibility.Visible;
        }
    }
}

/// <summary>Фото хранится как JPEG. Длинная сторона — до 1600 px.</summary>
internal static class PhotoCodec
{
    public const int MaxSide = 1600;

    public static byte[] Encode(System.Windows.Media.Imaging.BitmapSource src)
    {
        // A 4000×3000 image gives a longest side of 4000, so the scale is 1600/4000 = 0.4 and the
        // result is 1600×1200. A 1200×900 image is passed through unscaled.
        var longest = Math.Max(src.PixelWidth, src.PixelHeight);
        var source = longest > MaxSide
            ? new System.Windows.Media.Imaging.TransformedBitmap(src,
                new System.Windows.Media.ScaleTransform((double)MaxSide / longest, (double)MaxSide / longest))
            : src;
        // Every photo is re-encoded as JPEG at quality 85, even when no scaling was needed.
        var encoder = new System.Windows.Media.Imaging.JpegBitmapEncoder { QualityLevel = 85 };
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(source));
        using var ms = new MemoryStream();
        encoder.Save(ms);
        return ms.ToArray();
    }

    public static System.Windows.Media.Imaging.BitmapSource? Decode(byte[] jpeg)
    {
        try
        {
            using var ms = new MemoryStream(jpeg);
            var image = new System.Windows.Media.Imaging.BitmapImage();
            image.BeginInit();
            // OnLoad copies the pixels before the stream is disposed when the method returns.
            // Freeze makes the image read-only so it can be shared freely.
            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            image.StreamSource = ms;
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch (Exception e) when (e is IOException or NotSupportedException or InvalidOperationException or ArgumentException)
        {
            // The caller treats null as having no photo and falls back to the take-photo button.
            return null; // превью не критично
        }
    }
}
