/*
 * Builds a WPF screen for goods-movement operations on top of a MovesController, which holds all
 * state and raises Changed whenever the view must be redrawn. Every redraw clears three panels
 * (top, body and bottom) and rebuilds them from the controller's current properties, so the
 * controls carry no state of their own beyond the quantity box, the webcam and the
 * discrepancy-confirmation flag. Scans from the context hub are forwarded to the controller while
 * the screen is loaded. Photos for lines come from a modal overlay that starts a webcam preview,
 * or from a file picker. In both cases the image is re-encoded to JPEG bytes and passed to
 * PhotoCapturedAsync.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Garvora.Scan;
using Garvora.Scan.Windows.Camera;
using Garvora.UI.Controls;
using Garvora.UI.Theme;
using Garvora.Tsd.Moves;
using Garvora.Tsd.Shell;
using Garvora.Tsd.Strings;
using Garvora.Tsd.UI.Common;
using Garvora.Tsd.UI.Lookup;
using WinCamera = Garvora.Scan.Windows.Camera.WindowsCamera;

namespace Garvora.Tsd.UI.Moves;

/// <summary>Экран движений товара: шаг сессии, строки, расхождения приёмки и фото к строкам;
/// логика — в <see cref="MovesController"/>.</summary>
public sealed class MovesScreen : UserControl
{
    private readonly TsdOperationContext _ctx;
    private readonly MovesController _c;
    private readonly StackPanel _top = new() { Margin = new Thickness(16, 4, 16, 0) };
    private readonly StackPanel _body = new() { Margin = new Thickness(16, 0, 16, 8) };
    private readonly DockPanel _bottom = new() { Margin = new Thickness(12), LastChildFill = false };
    private readonly Border _camera = new() { Margin = new Thickness(16, 0, 16, 0) };
    private readonly TextBox _qty = new() { Text = "1", Width = 88, MinHeight = 48,
        VerticalContentAlignment = VerticalAlignment.Center };
    private readonly Border _overlay = new() { Visibility = Visibility.Collapsed,
        Background = TsdUx.Argb(0xCC000000, 1) };
    /// <summary>
    /// Hub subscription held only while the screen is loaded. It is disposed and nulled in
    /// Unloaded, so a later Loaded can claim again, and the ??= stops a repeated Loaded from
    /// claiming twice.
    /// </summary>
    private IDisposable? _claim;
    private WinCamera? _webcam;
    /// <summary>
    /// Latest frame from the webcam's FrameArrived handler. The preview and the shutter both read
    /// it, and StopWebcamAsync clears it, so a shot taken after the camera stops does nothing.
    /// </summary>
    private CameraFrame? _lastFrame;
    /// <summary>
    /// Set by the first press of Finish when the controller asks for acceptance confirmation. While
    /// it is true, RenderLines appends the discrepancy panel, and both buttons in that panel clear
    /// it again.
    /// </summary>
    private bool _acceptConfirm;

    public MovesScreen(TsdOperationContext ctx)
    {
        _ctx = ctx;
        _c = new MovesController(MovesDeps.From(ctx));
        IsTabStop = false;
        AutomationProperties.SetAutomationId(_qty, "tsd-qty-stepper");
        AutomationProperties.SetName(_qty, Strings.TsdShellStrings.Quantity);
        // Tells the shell that a text box has keyboard focus for as long as the quantity field
        // holds it, and switches this off when focus leaves.
        _qty.GotKeyboardFocus += (_, _) => ctx.SetTextInputActive.Invoke(true);
        _qty.LostKeyboardFocus += (_, _) => ctx.SetTextInputActive.Invoke(false);
        // The controller receives the raw text on every keystroke; this screen does no parsing.
        _qty.TextChanged += (_, _) => _c.QtyText = _qty.Text;

        _c.Changed += () => LookupUi.Ui(this, Render);
        Loaded += async (_, _) =>
        {
            // Each scan is routed through LookupUi.Ui before OnScanAsync runs. The returned task
            // is discarded, so scan errors are not seen here.
            _claim ??= _ctx.Hub.Claim(e => LookupUi.Ui(this, () => _ = _c.OnScanAsync(e)));
            // Renders once before StartAsync so the screen has content while the session starts,
            // then again at the end once the lists have loaded.
            Render();
            await _c.StartAsync();
            // Подбираем недоставленные фото прошлых сессий (тихо, пока онлайн).
            if (_ctx.Online())
            {
                // The list loads and the photo flush run only when online, and any exception is
                // swallowed. A failed load leaves the step lists empty instead of breaking the
                // screen.
                try
                {
                    // Only one of these three loads matches a given operation kind; other kinds go
                    // straight to the photo flush.
                    if (_ctx.Kind == TsdOperationKind.TransferOut) await _c.LoadWarehousesAsync();
                    if (_ctx.Kind == TsdOperationKind.TransferIn) await _c.LoadIncomingAsync();
                    if (_ctx.Kind == TsdOperationKind.Return) await _c.LoadReturnBasesAsync();
                    await _c.FlushPhotosQuietAsync();
                }
                catch (Exception) { }
            }
            Render();
        };
        Unloaded += async (_, _) =>
        {
            // The claim is released before the controller is disposed, so no scan reaches a
            // disposed controller.
            _claim?.Dispose();
            _claim = null;
            _c.Dispose();
            await StopWebcamAsync();
        };

        var header = new StackPanel();
        header.Children.Add(_camera);
        header.Children.Add(_top);
        // The header docks top and the button bar docks bottom. The scroll view is added last, so
        // LastChildFill gives it the remaining height.
        var dock = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(_bottom, Dock.Bottom);
        dock.Children.Add(header);
        dock.Children.Add(_bottom);
        dock.Children.Add(LookupUi.Scroll(_body));
        var root = new Grid();
        root.Children.Add(dock);
        // Added after the dock in the same grid cell, so the overlay draws over the whole screen
        // when it is made visible.
        root.Children.Add(_overlay);

        var head = LookupUi.Scaffold(
            LookupUi.OpTitle(_ctx.Kind), _ctx.Close, root,
            [TsdUx.IconButton("", Strings.TsdShellStrings.Camera, "tsd-camera-toggle",
                () => _camera.Child = _camera.Child is null ? LookupUi.InlineCamera(_ctx) : null)]);
        Content = head;
    }

    private void Render()
    {
        _top.Children.Clear();
        _body.Children.Clear();
        _bottom.Children.Clear();
        if (!_ctx.Online())
            _top.Children.Add(LookupUi.OfflineChip(Strings.TsdShellStrings.Offline));
        var error = _c.Session?.Error;
        if (error is not null)
            _top.Children.Add(new StatusChip { Label = Strings.TsdShellStrings.SessionErrorText(error),
                Tone = StatusTone.Danger, HorizontalAlignment = HorizontalAlignment.Left });
        // While the controller still needs a session step (destination, incoming transfer or
        // supplier), only the picker is drawn. Header, lines, buttons and the photo overlay are
        // skipped, so the overlay keeps whatever state it had.
        if (_c.NeedsStep) { RenderStep(); return; }
        RenderHeader();
        RenderLines();
        RenderBottom();
        RenderPhoto();
    }

    // ---------- Шаг сессии: выбор склада / очереди / поставщика ----------

    private void RenderStep()
    {
        switch (_ctx.Kind)
        {
            case TsdOperationKind.TransferOut:
                _body.Children.Add(TsdUx.Section(MovesStrings.PickDestination));
                if (_c.Destinations.Count == 0)
                    _body.Children.Add(TsdUx.Muted(MovesStrings.NoOtherWarehouses));
                foreach (var w in _c.Destinations)
                    _body.Children.Add(TsdUx.CardButton(TsdUx.Text(w.Name ?? w.Id, "Garvora.Text.Body", bold: true),
                        $"tsd-dest-{w.Id}", w.Name ?? w.Id, () => _c.PickDestination(w)));
                break;

            case TsdOperationKind.TransferIn:
                _body.Children.Add(TsdUx.Section(MovesStrings.IncomingTitle));
                if (_c.Incoming.Count == 0)
                {
                    var empty = TsdUx.Muted(MovesStrings.IncomingEmpty);
                    AutomationProperties.SetAutomationId(empty, "tsd-incoming-empty");
                    _body.Children.Add(empty);
                }
                foreach (var tr in _c.Incoming)
                {
                    // Any state other than Receiving or Received is shown as in transit.
                    var state = tr.State == IncomingState.Receiving ? MovesStrings.StateReceiving
                        : tr.State == IncomingState.Received ? MovesStrings.StateReceived
                        : MovesStrings.StateInTransit;
                    var line = TsdUx.Column(2,
                        TsdUx.Text(MovesStrings.FromWarehouse(_c.WarehouseName(tr.FromWarehouseId)),
                            "Garvora.Text.Body", bold: true),
                        TsdUx.Caption(MovesStrings.ItemsQty(tr.Lines.Count,
                            LookupUi.Qty(tr.TotalQty, ""))),
                        TsdUx.Caption(state));
                    // The automation id uses SessionId, while the accessible name uses TransferId.
                    _body.Children.Add(TsdUx.CardButton(line, $"tsd-incoming-{tr.SessionId}", tr.TransferId,
                        () => _ = _c.PickIncomingAsync(tr)));
                }
                _body.Children.Add(TsdUx.Button(MovesStrings.Refresh, "tsd-incoming-refresh",
                    () => _ = _c.LoadIncomingAsync()));
                break;

            case TsdOperationKind.Return:
                _body.Children.Add(TsdUx.Section(MovesStrings.PickSupplier));
                var bases = _c.ReturnBases;
                if (bases.Suppliers.Count == 0)
                {
                    var none = TsdUx.Muted(MovesStrings.NoSuppliers);
                    AutomationProperties.SetAutomationId(none, "tsd-no-suppliers");
                    _body.Children.Add(none);
                }
                foreach (var s in bases.Suppliers)
                {
                    _body.Children.Add(TsdUx.CardButton(TsdUx.Text(s.Name, "Garvora.Text.Body", bold: true),
                        $"tsd-supplier-{s.Id}", s.Name, () => { }));
                    foreach (var r in bases.ReceiptsOf(s.Id))
                    {
                        // Each receipt is labelled by its Number, or by its PurchaseOrderId when
                        // there is no number, with an empty date when ReceivedAt is missing.
                        // Picking it starts the return against that supplier and receipt.
                        var b = TsdUx.Button(MovesStrings.ReceiptLabel(r.Number ?? r.PurchaseOrderId, r.ReceivedAt ?? ""),
                            $"tsd-receipt-{r.PurchaseOrderId}", () => _c.PickSupplier(s, r));
                        b.Margin = new Thickness(24, 2, 0, 2);
                        _body.Children.Add(b);
                    }
                    // Every supplier also gets a no-receipt choice, which passes null as the
                    // receipt.
                    var noReceipt = TsdUx.Button(MovesStrings.NoReceipt, "tsd-receipt-none",
                        () => _c.PickSupplier(s, null));
                    noReceipt.Margin = new Thickness(24, 2, 0, 8);
                    _body.Children.Add(noReceipt);
                }
                break;
        }
    }

    // ---------- Заголовок: куда / откуда / кому + поле ввода + причины ----------

    private void RenderHeader()
    {
        // The counterpart chosen in this session's setup wins over the one stored in the session
        // metadata. Write-offs and any other kinds get no header line.
        string? to = _ctx.Kind switch
        {
            TsdOperationKind.TransferOut => MovesStrings.ToWarehouse(
                _c.WarehouseName(_c.Setup.Counterpart?.Id ?? _c.Meta?.CounterpartWarehouseId)),
            TsdOperationKind.TransferIn =>
                MovesStrings.FromWarehouse(_c.WarehouseName(_c.Meta?.CounterpartWarehouseId)),
            TsdOperationKind.Return =>
                MovesStrings.ReturnTo(_c.Setup.Supplier?.Name ?? _c.Meta?.SupplierName),
            _ => null,
        };
        if (to is not null)
        {
            var section = TsdUx.Section(to);
            AutomationProperties.SetAutomationId(section, "tsd-moves-header");
            _top.Children.Add(section);
        }

        // После финиша поля ввода скрыты.
        if (_c.Closed) return;

        _top.Children.Add(LookupUi.CodeInput(_ctx));
        // The quantity box appears only when the controller allows manual quantity. Otherwise _qty
        // stays detached but keeps its last text.
        if (_c.AllowManualQty)
            _top.Children.Add(TsdUx.Row(TsdUx.Caption(Strings.TsdShellStrings.Quantity), _qty));

        if (_ctx.Kind == TsdOperationKind.Writeoff)
        {
            _top.Children.Add(TsdUx.Caption(MovesStrings.Reason));
            var account = _c.AccountReason;
            // One chip row holds both reason sources. A built-in reason chip is shown as selected
            // only when no account reason is chosen and it matches _c.Reason. An account chip is
            // selected when its Id equals the chosen account reason's Id.
            _top.Children.Add(TsdUx.Wrap([
                .. WriteoffReasons.All.Select(r => TsdUx.Chip(MovesScreens.ReasonText(r),
                    account is null && _c.Reason == r, $"tsd-reason-{WriteoffReasons.Id(r)}",
                    () => _c.SetReason(r))),
                .. _c.AccountReasons.Select(a => TsdUx.Chip(a.Name, account?.Id == a.Id,
                    $"tsd-reason-account-{a.Id}", () => _c.SetAccountReason(a))),
            ]));
            // The free-text reason field appears only for the Custom reason with no account reason
            // chosen. Field returns a tuple, and Item1 is the element added to the panel.
            if (account is null && _c.Reason == WriteoffReason.Custom)
                _top.Children.Add(LookupUi.Field(_ctx, MovesStrings.CustomReason, "tsd-reason-custom",
                    _c.CustomReason, _c.SetCustomReason).Item1);

            if (_c.ExpiredHints is { Count: > 0 } expired)
            {
                var block = new StackPanel();
                block.Children.Add(TsdUx.Section(MovesStrings.ExpiredTitle));
                // Each hint is paired with its product. A lot without a code shows the
                // no-lot-number text, and the button writes off that lot.
                foreach (var (hint, p) in expired)
                {
                    var row = TsdUx.Split(
                        TsdUx.Column(2,
                            TsdUx.Text(p.Name, "Garvora.Text.Body", bold: true),
                            TsdUx.Caption(MovesStrings.BatchUntil(
                                hint.LotCode ?? BatchesStrings.NoLotNumber,
                                Batches.BatchesScreens.ShortDate(hint.Expiry)))),
                        TsdUx.Button(MovesStrings.WriteOff, $"tsd-expired-{hint.LotId}",
                            () => _ = _c.WriteOffHintAsync(hint, p)));
                    block.Children.Add(row);
                }
                _top.Children.Add(TsdUx.Group("tsd-expired-lots", block, null));
            }
        }

        // In blind mode only this hint is shown here. RenderLines also hides the plan quantities.
        if (_c.Blind)
            _top.Children.Add(TsdUx.Caption(MovesStrings.BlindHint));
    }

    // ---------- Список строк, соообщения, чипы фоток ----------

    private void RenderLines()
    {
        var msg = _c.Message;
        if (msg is not null)
        {
            // The message uses one colour for errors and another otherwise. The error colour is
            // also used for the photo-needed hint and for rejected lines.
            var text = LookupUi.Colored(MovesScreens.NoteText(msg), msg.Error ? 0xFFC62828u : 0xFF2E7D32u,
                "tsd-moves-message", false);
            text.Margin = new Thickness(0, 4, 0, 4);
            _body.Children.Add(text);
        }

        var needPhoto = _c.NeedPhoto;
        if (needPhoto.Count > 0)
        {
            var hint = LookupUi.Colored(MovesStrings.PhotoNeeded(needPhoto.Count),
                0xFFC62828u, "tsd-photo-needed", false);
            _body.Children.Add(hint);
        }

        // Прогресс очереди доставки фоток.
        var outbox = _c.MyOutbox;
        if (outbox.Count > 0)
        {
            var waiting = TsdUx.Caption(MovesStrings.PhotoWaiting(outbox.Count));
            AutomationProperties.SetAutomationId(waiting, "tsd-photo-waiting");
            _body.Children.Add(waiting);
            foreach (var item in outbox)
                _body.Children.Add(TsdUx.Split(
                    TsdUx.Caption(item.Name + " · " + (item.LastError is { } err
                        ? MovesStrings.PhotoFailed(err) : item.Name)),
                    LookupUi.TextButton(MovesStrings.Remove, $"tsd-photo-drop-{item.Id}",
                        () => _c.DropPhoto(item.Id))));
        }

        var rows = _c.Rows;
        if (rows.Count == 0) _body.Children.Add(TsdUx.Muted(TsdShellStrings.EmptyLines));
        foreach (var row in rows)
        {
            // Plan and fact are shown together only when the row has a plan and the screen is not
            // blind. For example, Qty 3 with PlanQty 5 passes "3" and "5" to PlanFact, while a row
            // without a plan shows just "3".
            var factText = row.PlanQty is { } plan && !_c.Blind
                ? MovesStrings.PlanFact(MovesModel.FmtQty(row.Qty), MovesModel.FmtQty(plan))
                : MovesModel.FmtQty(row.Qty);
            var names = TsdUx.Column(2, TsdUx.Text(row.Name, "Garvora.Text.Body", bold: true));
            if (row.Pending > 0)
                names.Children.Add(TsdUx.Caption(TsdShellStrings.LinePending));
            // A rejected line shows its reject code, or "?" when the code is missing.
            if (row.Rejected > 0)
                names.Children.Add(LookupUi.Colored(TsdShellStrings.LineRejected(row.RejectCode ?? "?"),
                    0xFFC62828u, null, false));
            var right = TsdUx.Row(TsdUx.Text(factText, "Garvora.Text.Body", bold: true));
            // The photo button appears only on rows the controller accepts for photos. Pressing it
            // sets the controller's pending photo, and the next Render opens the overlay.
            if (_c.CanAttachPhoto(row))
            {
                var pb = LookupUi.TextButton(MovesStrings.Photo, $"tsd-photo-{row.Key}",
                    () => _c.RequestPhotoFor(row));
                pb.Margin = new Thickness(8, 0, 0, 0);
                right.Children.Add(pb);
            }
            var g = TsdUx.Split(names, right);
            g.Margin = new Thickness(0, 6, 0, 6);
            _body.Children.Add(TsdUx.Group($"tsd-move-row-{row.Key}", g, row.Name));
            _body.Children.Add(TsdUx.Divider());
        }

        if (_acceptConfirm) RenderDiscrepancy();
    }

    /// <summary>Приёмка с расхождениями: список расхождений + подтверждение оператора,
    /// что принять всё равно.</summary>
    private void RenderDiscrepancy()
    {
        // The discrepancy is read from the controller on every render, so the panel always
        // reflects the current lines.
        var d = _c.CurrentDiscrepancy;
        var b = new StackPanel { Margin = new Thickness(0, 8, 0, 8) };
        b.Children.Add(TsdUx.Section(MovesStrings.DiscrepancyTitle));
        // Clean, Short, Surplus and Extra are checked independently, so every non-empty list gets
        // its own line.
        if (d.Clean) b.Children.Add(TsdUx.Text(MovesStrings.AllMatches, "Garvora.Text.Body", null, bold: false));
        if (d.Short.Count > 0)
            b.Children.Add(TsdUx.Text(MovesStrings.ShortList(QtyList(d.Short)), "Garvora.Text.Body", null, bold: false));
        if (d.Surplus.Count > 0)
            b.Children.Add(TsdUx.Text(MovesStrings.SurplusList(QtyList(d.Surplus)), "Garvora.Text.Body", null, bold: false));
        if (d.Extra.Count > 0)
            b.Children.Add(TsdUx.Text(MovesStrings.ExtraList(QtyList(d.Extra)), "Garvora.Text.Body", null, bold: false));
        b.Children.Add(TsdUx.Row(
            TsdUx.Button(TsdShellStrings.No, "tsd-accept-cancel", () => { _acceptConfirm = false; Render(); }),
            TsdUx.Button(MovesStrings.AcceptAnyway, "tsd-accept-confirm",
                () => { _acceptConfirm = false; _ = _c.FinishAsync(); }, ButtonKind.Primary)));
        _body.Children.Add(TsdUx.Group("tsd-discrepancy", b, null));
    }

    private void RenderBottom()
    {
        // After the session is closed, no action buttons are shown.
        if (_c.Closed) return;
        var undo = TsdUx.Button(TsdShellStrings.UndoLast, "tsd-undo-last",
            () => _ = _c.UndoLastAsync(), ButtonKind.Normal, _c.SessionId is not null);
        var cancel = TsdUx.Button(TsdShellStrings.CancelSession, "tsd-session-cancel",
            async () =>
            {
                // Cancel runs only after the operator confirms the irreversible dialog; declining
                // leaves the session as it is.
                if (await GarvoraDialogs.ConfirmIrreversibleAsync(this,
                        TsdShellStrings.CancelSession, TsdShellStrings.CancelConfirm,
                        TsdShellStrings.Yes))
                    await _c.CancelAsync();
            }, ButtonKind.Danger, _c.SessionId is not null);
        var finish = TsdUx.Button(_c.FinishLabel switch
            {
                MovesFinishLabel.Post => TsdShellStrings.Post,
                MovesFinishLabel.Send => MovesStrings.Send,
                MovesFinishLabel.Accept => MovesStrings.Accept,
                _ => TsdShellStrings.Submit,
            }, "tsd-moves-finish",
            () =>
            {
                // Finish takes two steps when confirmation is needed. The first press only shows
                // the discrepancy panel, and the actual finish comes from Accept anyway in that
                // panel. Without confirmation it finishes immediately.
                if (_c.NeedsAcceptConfirm && !_acceptConfirm) { _acceptConfirm = true; Render(); return; }
                _ = _c.FinishAsync();
            }, ButtonKind.Primary, _c.CanFinish && !_c.Busy);
        DockPanel.SetDock(undo, Dock.Left);
        DockPanel.SetDock(cancel, Dock.Left);
        // With LastChildFill off, finish keeps its own width at the right edge, and undo then
        // cancel line up from the left.
        DockPanel.SetDock(finish, Dock.Right);
        _bottom.Children.Add(undo);
        _bottom.Children.Add(cancel);
        _bottom.Children.Add(finish);
    }

    // ---------- Фото ----------

    private void RenderPhoto()
    {
        var pending = _c.PendingPhoto;
        // With no pending photo, the overlay is hidden and emptied and the webcam is stopped.
        // Render runs this on every change, so stopping when nothing runs must be harmless.
        if (pending is null)
        {
            _overlay.Visibility = Visibility.Collapsed;
            _overlay.Child = null;
            _ = StopWebcamAsync();
            return;
        }
        // Render runs on every controller change. This guard keeps an open dialog, and its running
        // webcam, from being rebuilt and restarted.
        if (_overlay.Visibility == Visibility.Visible) return;

        var preview = new Image { Height = 240, Stretch = Stretch.Uniform, Margin = new Thickness(0, 8, 0, 8) };
        var box = new StackPanel { Margin = new Thickness(16) };
        box.Children.Add(TsdUx.Title(MovesStrings.PhotoTitle(pending.Product.Name)));
        box.Children.Add(preview);
        var shutter = TsdUx.Button(MovesStrings.TakePhoto, "tsd-photo-shutter",
            () => _ = ShootAsync(), ButtonKind.Primary);
        var pick = TsdUx.Button("…", "tsd-photo-file", PickFile);
        pick.ToolTip = MovesStrings.Photo;
        var skip = TsdUx.Button(MovesStrings.WithoutPhoto, "tsd-photo-skip",
            () => _ = _c.PhotoSkippedAsync());
        box.Children.Add(TsdUx.Row(shutter, pick, skip));

        var card = new Border
        {
            Background = (Brush?)TryFindResource("Garvora.Brush.Surface") ?? System.Windows.Media.Brushes.White,
            CornerRadius = new CornerRadius(12),
            MaxWidth = 520,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = box,
        };
        AutomationProperties.SetAutomationId(card, "tsd-photo-dialog");
        _overlay.Child = card;
        _overlay.Visibility = Visibility.Visible;
        // The webcam starts without being awaited; the overlay is usable at once through the file
        // button and the without-photo button.
        _ = StartWebcamAsync(preview);
    }

    private async Task StartWebcamAsync(Image preview)
    {
        try
        {
            var cam = new WinCamera();
            // The handler only stores the frame and queues a UI update. The queued update reads
            // _lastFrame when it runs, so it draws the newest frame even if several updates were
            // queued.
            cam.FrameArrived += f =>
            {
                _lastFrame = f;
                Dispatcher.BeginInvoke(() =>
                {
                    var fr = _lastFrame;
                    if (fr is not null)
                        preview.Source = BitmapSource.Create(fr.Width, fr.Height, 96, 96,
                            PixelFormats.Bgra32, null, fr.Bgra, fr.Stride);
                });
            };
            var err = await cam.StartAsync(null);
            // The camera is kept only if it started without error; otherwise it is disposed at
            // once and _webcam stays null.
            if (err == CameraError.None) _webcam = cam;
            else await cam.DisposeAsync();
        }
        catch (Exception) { } // без камеры — только файл / «без фото»
    }

    private async Task StopWebcamAsync()
    {
        // The field is cleared before disposing, so calling this twice disposes the camera only
        // once.
        var cam = _webcam;
        _webcam = null;
        _lastFrame = null;
        if (cam is not null) await cam.DisposeAsync();
    }

    private async Task ShootAsync()
    {
        var fr = _lastFrame;
        // If no frame has arrived yet, or the camera was stopped, the shutter does nothing.
        if (fr is null) return;
        var bmp = BitmapSource.Create(fr.Width, fr.Height, 96, 96,
            PixelFormats.Bgra32, null, fr.Bgra, fr.Stride);
        var enc = new JpegBitmapEncoder { QualityLevel = 80 };
        enc.Frames.Add(BitmapFrame.Create(bmp));
        using var ms = new MemoryStream();
        enc.Save(ms);
        // The camera is stopped before the bytes go to the controller. ToArray copies the encoded
        // JPEG out of the stream before the stream is disposed.
        await StopWebcamAsync();
        await _c.PhotoCapturedAsync(ms.ToArray());
    }

    private void PickFile()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
            { Filter = "JPEG|*.jpg;*.jpeg|PNG|*.png" };
        if (dlg.ShowDialog() != true) return;
        byte[] bytes;
        try
        {
            // OnLoad decodes the whole image at creation time, so it is complete before the
            // encoder runs. PNG files are re-encoded too, so the controller receives only JPEG
            // bytes.
            var frame = BitmapFrame.Create(new Uri(dlg.FileName), BitmapCreateOptions.None,
                BitmapCacheOption.OnLoad);
            var enc = new JpegBitmapEncoder { QualityLevel = 80 };
            enc.Frames.Add(BitmapFrame.Create(frame));
            using var ms = new MemoryStream();
            enc.Save(ms);
            bytes = ms.ToArray();
        }
        catch (Exception) { return; }
        // Останавливаем камеру и отдаём в очередь тем же путём, что и фото с камеры.
        _ = StopWebcamAsync().ContinueWith(_ =>
            Dispatcher.BeginInvoke(() => _c.PhotoCapturedAsync(bytes)), TaskScheduler.Default);
    }

    /// <summary>
    /// Formats each entry as the product name, a space and the formatted quantity, and joins
    /// entries with ", ". For example, ids a and b with quantities 2 and 1 give NameOf(a) + " " +
    /// FmtQty(2) + ", " + NameOf(b) + " " + FmtQty(1).
    /// </summary>
    private string QtyList(IEnumerable<(string Id, double Qty)> l) =>
        string.Join(", ", l.Select(x => _c.NameOf(x.Id) + " " + MovesModel.FmtQty(x.Qty)));
}
