/*
 * Renders one receiving session as a WPF user control and routes input into it. Each session
 * Changed event is coalesced by Queue into a single dispatcher Render, and Render rebuilds the
 * whole body from session state. The long-lived text boxes, camera host and marking slot are
 * re-parented rather than recreated, so typed text and focus survive each rebuild. Enter in the
 * code box goes to the scan hub, and the camera view is given the same hub; the hub claim is taken
 * on Loaded and released on Unloaded. Buttons and sheets call the session's async operations and
 * then render again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Garvora.Scan;
using Garvora.Tsd;
using Garvora.Tsd.Receiving;
using Garvora.Tsd.Shell;
using Garvora.Tsd.Strings;
using Garvora.Tsd.UI.Common;
using Garvora.UI.Controls;
using Garvora.UI.Theme;

namespace Garvora.Tsd.UI.Receiving;

/// <summary>
/// Receiving session screen. Three coexisting work modes over the one form
/// state: manual code + qty, a basis document (purchase order or invoice),
/// and plan/fact with discrepancies and per-line warehouses. The camera,
/// hardware scans and keyboard go to the same scan hub claim. Owns no
/// service — the session / hub are injected.
/// </summary>
public sealed class ReceivingSessionScreen : UserControl
{
    private readonly TsdOperationContext _ctx;
    /// <summary>
    /// The injected session is the only source of state for Render; nothing shown on screen is kept
    /// here except input text, the chosen tab and the batch-sheet bookkeeping.
    /// </summary>
    private readonly ReceivingSession _s;
    /// <summary>
    /// Emptied and refilled on every Render; it is the content of the scroll viewer built in the
    /// constructor.
    /// </summary>
    private readonly StackPanel _body = new() { Margin = new Thickness(16, 8, 16, 16) };
    /// <summary>
    /// Persistent host for the camera view: it holds a CameraScannerView while the camera is open
    /// and null otherwise, and Render re-adds the host itself each pass.
    /// </summary>
    private readonly ContentControl _camera = new() { Focusable = false };
    private readonly Button _participants;
    /// <summary>
    /// These four boxes are created once, so their text survives rebuilds; Render detaches them
    /// from the old panel before adding them to the new one.
    /// </summary>
    private readonly TextBox _code = new() { MinHeight = 48, VerticalContentAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Starts at "1" and is reset to "1" after a scan the session reports as taken, so a typed
    /// quantity applies to one scan only.
    /// </summary>
    private readonly TextBox _qty = new() { MinHeight = 48, Width = 96, Text = "1", VerticalContentAlignment = VerticalAlignment.Center };
    private readonly TextBox _lot = new() { MinHeight = 48, VerticalContentAlignment = VerticalAlignment.Center };
    private readonly TextBox _expiry = new() { MinHeight = 48, VerticalContentAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Element created by the first "receipt.marking" registry entry, cached so the same instance
    /// is re-added on each Render instead of being recreated.
    /// </summary>
    private object? _markingSlot;
    /// <summary>
    /// Session id the cached marking element was created for; a change of id forces it to be
    /// created again.
    /// </summary>
    private string? _slotFor;
    /// <summary>
    /// Hub claim handle; the ??= on Loaded keeps a repeated Loaded from claiming twice, and
    /// Unloaded nulls it so a later Loaded claims afresh.
    /// </summary>
    private IDisposable? _claim;
    /// <summary>
    /// True while a Render is already posted to the dispatcher, so a burst of Changed events costs
    /// one rebuild.
    /// </summary>
    private bool _queued;
    private Tab _tab = Tab.Lines;
    /// <summary>
    /// Validation text from SaveBatchAsync shown inside the batch sheet; cleared when a different
    /// pending batch appears or a save passes validation.
    /// </summary>
    private string? _batchError;
    /// <summary>
    /// Pending batch whose prefill was last copied into the lot and expiry boxes; it is compared by
    /// reference so re-rendering the same batch keeps what the user typed.
    /// </summary>
    private PendingBatch? _batchShown;

    public ReceivingSessionScreen(TsdOperationContext ctx, ReceivingSession session)
    {
        _ctx = ctx;
        _s = session;
        // Any session change schedules a rebuild through Queue rather than rendering on the spot.
        _s.Changed += Queue;

        Input(_code, "tsd-scan-input", TsdShellStrings.CodeField);
        // Enter submits the trimmed code to the hub as a manual scan; the box is cleared first,
        // and whitespace-only input is swallowed without a submit, though Enter is still marked
        // handled.
        _code.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            string text = _code.Text.Trim();
            _code.Text = "";
            if (text.Length > 0)
                _ctx.Hub.SubmitManual(text);
        };
        Input(_qty, "tsd-qty-stepper", TsdShellStrings.Quantity);
        Input(_lot, "tsd-batch-lot", ReceivingStrings.BatchLot);
        Input(_expiry, "tsd-batch-expiry", ReceivingStrings.BatchExpiry);
        // Shown only when the session has an id, since the join dialog needs one; Render
        // re-evaluates this because an id can appear later.
        _participants = TsdUx.IconButton("\uE716", ReceivingStrings.JoinTitle, "tsd-participants", () => ShowJoinAsync());
        _participants.Visibility = session.SessionId is null ? Visibility.Collapsed : Visibility.Visible;

        var head = new ScreenScaffold
        {
            Title = TsdShellStrings.OpReceipt,
            BackCommand = new RelayCommand(ctx.Close),
            Actions = TsdUx.Row(
                _participants,
                TsdUx.IconButton("\uE722", TsdShellStrings.Camera, "tsd-camera-toggle", ToggleCamera)),
            Content = new ScrollViewer { Content = _body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
        };
        Content = TsdUx.Group("tsd-receiving", head, TsdShellStrings.OpReceipt);

        Loaded += (_, _) =>
        {
            // BeginInvoke runs each scan on this control's dispatcher, where the quantity box and
            // Render can be used; the scan is classified with the context options and passed the
            // raw quantity text, and the screen renders whether or not the scan was taken.
            _claim ??= _ctx.Hub.Claim(e => Dispatcher.BeginInvoke(new Func<Task>(async () =>
            {
                if (await _s.ScanAsync(e.Classify(_ctx.ClassifyOptions), _qty.Text))
                    _qty.Text = "1";
                Render();
            })));
            // The refresh task is not awaited; the Render below shows the state as it is now.
            _ = _s.RefreshAsync();
            Render();
        };
        Unloaded += (_, _) =>
        {
            // Releasing the claim and nulling it lets the next Loaded take a new claim; the
            // camera, if open, is stopped.
            _claim?.Dispose();
            _claim = null;
            (_camera.Content as Garvora.Scan.Windows.Camera.CameraScannerView)?.StopAsync();
        };
        // Builds the body once before the control is loaded so the first layout already has
        // content.
        Render();
    }

    // ── input pad ───────────────────────────────────────────────────────
    // focus in a text box switches the scanner to text input, focus
    // elsewhere gives it back

    private void Input(TextBox box, string id, string name)
    {
        // Each input gets an automation id and accessible name; while one of them has keyboard
        // focus the context is told text input is active.
        System.Windows.Automation.AutomationProperties.SetAutomationId(box, id);
        System.Windows.Automation.AutomationProperties.SetName(box, name);
        box.GotKeyboardFocus += (_, _) => _ctx.SetTextInputActive(true);
        box.LostKeyboardFocus += (_, _) => _ctx.SetTextInputActive(false);
    }

    /// <summary>
    /// Coalesces renders: three Changed events raised in one dispatcher turn produce a single
    /// Render.
    /// </summary>
    private void Queue()
    {
        if (_queued) return;
        _queued = true;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // The flag is cleared before rendering, so a change raised during this Render queues
            // one more pass instead of being lost.
            _queued = false;
            Render();
        }));
    }

    private void ToggleCamera()
    {
        // Closing stops the view and empties the host; opening is refused once the session is
        // closed.
        if (_camera.Content is Garvora.Scan.Windows.Camera.CameraScannerView open)
        {
            open.StopAsync();
            _camera.Content = null;
        }
        else if (!_s.Closed)
        {
            // The view is wired to the same hub and uses the station id as its device id, so
            // camera decodes enter the same flow as the other scans.
            _camera.Content = new Garvora.Scan.Windows.Camera.CameraScannerView
            {
                Hub = _ctx.Hub,
                DeviceId = _ctx.Who.StationId,
                Mode = Garvora.Scan.Camera.CameraScanMode.Decoded,
                Height = 240,
                Margin = new Thickness(0, 0, 0, 8),
            };
            Render();
        }
    }

    // ── shared session join ──

    private async Task ShowJoinAsync()
    {
        // Without a session id there is nothing to join, so no dialog opens.
        var id = _s.SessionId;
        if (id is null) return;
        var label = TsdContract.SessionLabel(id);
        // The session label is shown both as a QR image and as read-only text in a borderless box,
        // so it can be read, selected or scanned; the dialog has only a close button.
        var pin = new TextBox
        {
            Text = label,
            IsReadOnly = true,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            FontFamily = new FontFamily("Cascadia Mono, Consolas"),
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 8, 0, 0),
        };
        System.Windows.Automation.AutomationProperties.SetName(pin, label);
        var hint = TsdUx.Caption(ReceivingStrings.JoinHint);
        hint.TextAlignment = TextAlignment.Center;
        hint.Margin = new Thickness(0, 8, 0, 0);
        var qr = TsdQr.Image(label, 220);
        qr.HorizontalAlignment = HorizontalAlignment.Center;
        var body = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Children =
            {
                qr,
                pin,
                hint,
            },
        };
        var dlg = new GarvoraDialog
        {
            Title = ReceivingStrings.JoinTitle,
            Content = body,
            ShowSecondary = false,
            PrimaryText = ReceivingStrings.Close,
        };
        System.Windows.Automation.AutomationProperties.SetAutomationId(dlg, "tsd-receiving-join");
        await GarvoraDialogs.ShowAsync(this, dlg);
    }

    // ── rendering ───────────────────────────────────────────────────────

    private void Render()
    {
        // Recomputed here because the session id can be assigned after the constructor ran.
        _participants.Visibility = _s.SessionId is null ? Visibility.Collapsed : Visibility.Visible;
        _body.Children.Clear();
        bool closed = _s.Closed;
        var state = _s.Status;

        // ── basis line: source of this session ──
        var basisText = _s.BasisType switch
        {
            "purchase-order" when _s.ExtraOrders > 0 =>
                ReceivingStrings.BasisMergedLabel(_s.ExtraOrders + 1, _s.BasisArg ?? ReceivingStrings.PoNoSupplier),
            "purchase-order" => ReceivingStrings.BasisPoLabel(_s.BasisArg ?? ReceivingStrings.PoNoSupplier),
            "invoice" => ReceivingStrings.BasisInvoiceLabel(_s.BasisArg ?? ""),
            _ => ReceivingStrings.BasisNoneLabel,
        };
        var basis = TsdUx.Wrap(TsdUx.Pill(basisText, 0xFF1565C0, "tsd-receiving-basis"));
        // The participants pill appears only when more than one person is in the session.
        if (_s.Info?.Participants is { Count: > 1 } people)
            basis.Children.Add(ReceivingScreens.Pad(TsdUx.Pill(ReceivingStrings.Participants(people.Count), 0xFF6A1B9A, "tsd-receiving-participants"), 8));
        _body.Children.Add(basis);
        if (_s.Session?.Error is { } sessionErr)
            _body.Children.Add(ReceivingScreens.Banner(TsdShellStrings.SessionErrorText(sessionErr), StatusTone.Danger, null));
        if (!_ctx.Online())
            _body.Children.Add(ReceivingScreens.Banner(TsdShellStrings.Offline, StatusTone.Warning, null));
        if (_s.Blind)
            _body.Children.Add(ReceivingScreens.Banner(ReceivingStrings.BlindNote, StatusTone.Info, "tsd-receiving-blind"));
        if (state == TsdSessionStatus.Submitted)
        {
            _body.Children.Add(ReceivingScreens.Banner(TsdShellStrings.SubmittedNote, StatusTone.Info, "tsd-session-submitted"));
            // Lines that arrived after submit are reported only when the count is above zero.
            if (_s.Info?.LateAfterSubmit is { } late && late > 0)
                _body.Children.Add(ReceivingScreens.Banner(ReceivingStrings.LateAfterSubmit(late), StatusTone.Warning, null));
        }
        if (state == TsdSessionStatus.Posted)
        {
            _body.Children.Add(ReceivingScreens.Banner(
                _s.Info?.DocIds is { Count: > 0 } d
                    ? ReceivingStrings.PostedDocs(string.Join(", ", d))
                    : TsdShellStrings.Posted,
                StatusTone.Success, "tsd-receiving-posted"));
            // Extensions registered for "receipt.posted" are created on every Render and added
            // only when they return a UI element; this path assumes the session id is set.
            foreach (var entry in _ctx.Registry.Slot("receipt.posted"))
                if (entry.Create(_ctx, _s.SessionId!) is UIElement ext)
                    _body.Children.Add(ext);
        }
        // The marking element is created once per session id; if the registry yields nothing the
        // slot stays null and creation is tried again on the next Render.
        if (_slotFor != _s.SessionId || _markingSlot is null)
        {
            _slotFor = _s.SessionId;
            _markingSlot = _ctx.Registry.Slot("receipt.marking")
                .Select(e => e.Create(_ctx, _s.SessionId!)).FirstOrDefault();
        }
        if (_markingSlot is UIElement mark)
        {
            // A WPF element can have one parent, so it is removed from the panel of the previous
            // render first.
            if (mark is FrameworkElement mfe && mfe.Parent is Panel mp) mp.Children.Remove(mfe);
            _body.Children.Add(mark);
        }

        // the warehouse of the next lines in this session
        if (!closed && _s.OtherWarehouses is { Count: > 0 })
        {
            var wh = TsdUx.Wrap(TsdUx.Chip(ReceivingStrings.LineWarehouseOwn, _s.LineWarehouseId is null,
                "tsd-receiving-warehouse-own", () => _s.SetLineWarehouse(null)));
            foreach (var w in _s.OtherWarehouses)
                wh.Children.Add(TsdUx.Chip(w.Name ?? w.Id, _s.LineWarehouseId == w.Id, "tsd-receiving-warehouse-" + w.Id,
                    () => _s.SetLineWarehouse(w.Id)));
            var whCard = TsdUx.Column(2, TsdUx.Caption(ReceivingStrings.LineWarehouse), wh);
            whCard.Margin = new Thickness(0, 8, 0, 0);
            _body.Children.Add(TsdUx.Group("tsd-receiving-warehouse", whCard, ReceivingStrings.LineWarehouse));
        }

        // ── plan/fact strip ──
        var plan = _s.Plan;
        var fact = _s.Progress;
        // Blind mode hides plan totals; the bar maps Fraction to 0–100, e.g. 0.4 becomes 40.
        if (plan is not null && !_s.Blind)
        {
            var head2 = TsdUx.Column(2, TsdUx.Text(ReceivingStrings.Progress(fact.DoneLines, fact.PlanLines), "Garvora.Text.Body", null, true, true),
                new ProgressBar { Value = fact.Fraction * 100, Height = 6, Maximum = 100 },
                TsdUx.Caption(ReceivingStrings.PlanFact(ReceivingMath.FmtQty(fact.FactUnits), ReceivingMath.FmtQty(fact.PlanUnits))));
            head2.Margin = new Thickness(0, 8, 0, 0);
            _body.Children.Add(TsdUx.Group("tsd-plan-fact", head2, ReceivingStrings.Progress(fact.DoneLines, fact.PlanLines)));
        }

        // The camera host goes in on every pass, empty when the camera is closed, so an open
        // camera keeps its place above the input row.
        _body.Children.Add(_camera);
        _code.IsEnabled = !closed;
        _qty.IsEnabled = !closed;
        var row = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        // The quantity box is docked right and added before the code box, so the code box, as last
        // child of the DockPanel, fills the remaining width.
        if (_s.AllowManualQty)
        {
            var qtyBox = TsdUx.Column(2, TsdUx.Caption(TsdShellStrings.Quantity), _qty);
            qtyBox.Margin = new Thickness(8, 0, 0, 0);
            DockPanel.SetDock(qtyBox, Dock.Right);
            Detach(_qty);
            row.Children.Add(qtyBox);
        }
        Detach(_code);
        row.Children.Add(TsdUx.Column(2, TsdUx.Caption(TsdShellStrings.CodeField), _code));
        _body.Children.Add(row);

        if (_s.Po is not null || plan is not null)
        {
            // The packs toggle flips the session flag and renders directly instead of waiting for
            // a Changed event.
            var packs = TsdUx.Chip(ReceivingStrings.Packs, _s.PacksMode, "tsd-receiving-packs", () =>
            {
                _s.PacksMode = !_s.PacksMode;
                Render();
            });
            _body.Children.Add(TsdUx.Wrap(packs));
        }
        // Errors render as a danger banner, every other message as success.
        if (_s.Message is { } msg)
            _body.Children.Add(ReceivingScreens.Banner(MessageText(msg), msg.Error ? StatusTone.Danger : StatusTone.Success,
                "tsd-receiving-message"));
        // The batch and substitute sheets show only while the session holds such a pending item.
        if (_s.PendingBatch is { } pb)
            _body.Children.Add(BatchSheet(pb));
        if (_s.PendingSubstitute is { } ps)
            _body.Children.Add(SubstituteSheet(ps));

        // ── lines + the diff view ──
        int diffs = fact.Discrepancies.Count;
        var tabs = TsdUx.Wrap(TsdUx.Chip(ReceivingStrings.TabLines, _tab == Tab.Lines, "tsd-receiving-tab-lines",
            () => SetTab(Tab.Lines)));
        // Plan and discrepancy tabs exist only with a visible plan; otherwise a stale Plan or Diff
        // selection is forced back to Lines.
        if (plan is not null && !_s.Blind)
        {
            tabs.Children.Add(TsdUx.Chip(ReceivingStrings.TabPlan, _tab == Tab.Plan, "tsd-receiving-tab-plan",
                () => SetTab(Tab.Plan)));
            tabs.Children.Add(TsdUx.Chip(ReceivingStrings.TabDiscrepancies(diffs), _tab == Tab.Diff, "tsd-receiving-tab-diff",
                () => SetTab(Tab.Diff)));
        }
        else if (_tab != Tab.Lines)
            _tab = Tab.Lines;
        _body.Children.Add(TsdUx.Divider());
        // Undo is enabled only while the session is open and has at least one line.
        _body.Children.Add(TsdUx.Split(tabs,
            TsdUx.Button("↶ " + TsdShellStrings.UndoLast, "tsd-undo-last", () => _ = _s.UndoAsync(),
                ButtonKind.Normal, !closed && _s.Lines.Count > 0)));
        var list = new StackPanel();
        switch (_tab)
        {
            case Tab.Lines:
                if (_s.Lines.Count == 0)
                    list.Children.Add(TsdUx.Muted(TsdShellStrings.EmptyLines));
                foreach (var line in _s.Lines)
                    list.Children.Add(LineRow(line));
                break;
            case Tab.Plan:
                foreach (var p in fact.Rows)
                    list.Children.Add(ProgressRowView(p));
                break;
            case Tab.Diff:
                // An empty discrepancy list shows an explicit no-discrepancies banner instead of a
                // blank area.
                if (diffs == 0)
                    list.Children.Add(ReceivingScreens.Banner(ReceivingStrings.NoDiscrepancies, StatusTone.Success, "tsd-receiving-no-diff"));
                foreach (var p in fact.Discrepancies)
                    list.Children.Add(ProgressRowView(p));
                break;
        }
        _body.Children.Add(TsdUx.Group("tsd-lines", list, TsdShellStrings.LinesCount(_s.Lines.Count)));

        var actions = TsdUx.Wrap();
        actions.Margin = new Thickness(0, 12, 0, 0);
        // Post shows for a submitted session unless Info says it cannot post (missing Info counts
        // as allowed), and it is enabled only when online and no post is in progress.
        if (state == TsdSessionStatus.Submitted && (_s.Info?.CanPost ?? true))
        {
            var post = new LoadingButton
            {
                Label = TsdShellStrings.Post,
                IsLoading = _s.Posting,
                IsEnabled = _ctx.Online() && !_s.Posting,
                MinHeight = 48,
            };
            post.SetResourceReference(FrameworkElement.StyleProperty, "Garvora.Style.PrimaryButton");
            post.TestId("tsd-session-post");
            post.Click += async (_, _) =>
            {
                // The click awaits the post and then renders, so the loading state and result show
                // even without a Changed event.
                await _s.PostAsync();
                Render();
            };
            actions.Children.Add(post);
        }
        // Submit is disabled until the session has an id.
        if (state == TsdSessionStatus.Open)
            actions.Children.Add(TsdUx.Button(TsdShellStrings.Submit, "tsd-session-submit", () => _ = _s.SubmitAsync(),
                ButtonKind.Primary, _s.SessionId is not null));
        // Unlike post, reopen is hidden when Info is missing, because the default here is false.
        if (state == TsdSessionStatus.Submitted && (_s.Info?.CanReopen ?? false))
            actions.Children.Add(ReceivingScreens.Pad(TsdUx.Button(ReceivingStrings.Reopen, "tsd-session-reopen",
                () => _ = _s.ReopenAsync(), ButtonKind.Normal, true), 8));
        if (_s.CanAct)
        {
            var act = new LoadingButton
            {
                Label = ReceivingStrings.ActButton,
                IsLoading = _s.ActBusy,
                MinHeight = 48,
                Margin = new Thickness(8, 0, 0, 0),
            };
            act.TestId("tsd-receiving-act");
            act.Click += (_, _) => _ = SaveActAsync();
            actions.Children.Add(act);
        }
        // Cancel is offered only for an open session with an id, and goes through a confirmation
        // dialog.
        if (!closed && _s.SessionId is not null)
            actions.Children.Add(ReceivingScreens.Pad(TsdUx.Button(TsdShellStrings.CancelSession, "tsd-session-cancel", () => _ = ConfirmCancelAsync(),
                ButtonKind.Normal, true), 8));
        _body.Children.Add(actions);
    }

    // coexisting rows must leave their previous parent before re-adding
    // (WPF elements have exactly one parent)
    private static void Detach(FrameworkElement e)
    {
        if (e.Parent is Panel p) p.Children.Remove(e);
    }

    private enum Tab { Lines, Plan, Diff }

    private void SetTab(Tab t)
    {
        _tab = t;
        Render();
    }

    // ── batch sheet (expiry-required / lot-required) ──
    private UIElement BatchSheet(PendingBatch pb)
    {
        // Prefill is copied only when a different pending batch object arrives; re-renders of the
        // same batch keep the user's edits and error.
        if (!ReferenceEquals(_batchShown, pb))
        {
            _batchShown = pb;
            _lot.Text = pb.Prefill?.Lot ?? "";
            _expiry.Text = BatchRules.ToUserDate(pb.Prefill?.Expiry);
            _batchError = null;
        }
        Detach(_lot);
        Detach(_expiry);
        var card = TsdUx.Column(6,
            TsdUx.Text(ReceivingStrings.BatchTitle(pb.Draft.Product.Name), "Garvora.Text.Body", null, true, true),
            TsdUx.Column(2, TsdUx.Caption(ReceivingStrings.BatchLot), _lot),
            TsdUx.Column(2, TsdUx.Caption(ReceivingStrings.BatchExpiry), _expiry));
        if (_batchError is { } err)
            card.Children.Add(ReceivingScreens.Banner(err, StatusTone.Danger, null));
        // Save validates and forwards the boxes' contents; the No button dismisses the batch
        // straight on the session.
        card.Children.Add(TsdUx.Wrap(
            TsdUx.Button(ReceivingStrings.BatchSave, "tsd-batch-save", () => _ = SaveBatchAsync(pb), ButtonKind.Primary, true),
            ReceivingScreens.Pad(TsdUx.Button(TsdShellStrings.No, null, _s.DismissBatch, ButtonKind.Normal, true), 8)));
        var box = new Border
        {
            Child = card,
            Padding = new Thickness(12),
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 8, 0, 0),
        };
        box.SetResourceReference(Border.BorderBrushProperty, "Garvora.Brand.Border.Brush");
        return TsdUx.Group("tsd-batch-sheet", box, ReceivingStrings.BatchTitle(pb.Draft.Product.Name));
    }

    // ── substitute sheet (scanned product not in the basis document) ──
    private UIElement SubstituteSheet(PendingSubstitute ps)
    {
        var title = ReceivingStrings.ExtraScan(ps.Draft.Product.Name);
        var card = TsdUx.Column(6, TsdUx.Text(title, "Garvora.Text.Body", null, true, true),
            TsdUx.Caption(ReceivingStrings.SubstituteHint));
        // One button per planned product the scan could stand for, plus a button that passes null
        // to decline the substitution.
        foreach (var pid in _s.SubstituteOptions)
            card.Children.Add(TsdUx.Button(_s.NameOf(pid), "tsd-receiving-substitute-" + pid,
                () => _ = ChooseSubstituteAsync(pid), ButtonKind.Normal, true));
        card.Children.Add(TsdUx.Button(ReceivingStrings.SubstituteNo, "tsd-receiving-substitute-no",
            () => _ = ChooseSubstituteAsync(null), ButtonKind.Normal, true));
        var box = new Border
        {
            Child = card,
            Padding = new Thickness(12),
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 8, 0, 0),
        };
        box.SetResourceReference(Border.BorderBrushProperty, "Garvora.Brand.Border.Brush");
        return TsdUx.Group("tsd-receiving-substitute", box, title);
    }

    private async Task ChooseSubstituteAsync(string? planned)
    {
        await _s.ChooseSubstituteAsync(planned);
        Render();
    }

    private async Task SaveBatchAsync(PendingBatch pb)
    {
        // Both fields are trimmed; an empty lot is sent as null and an empty expiry leaves the
        // date null.
        string? lot = _lot.Text.Trim();
        string? expiry = _expiry.Text.Trim();
        string? expd = null;
        if (expiry.Length > 0)
        {
            // A non-empty expiry that does not parse (e.g. "abc") sets the bad-date error and
            // keeps the sheet open without calling the session.
            expd = BatchRules.ParseUserDate(expiry);
            if (expd is null)
            {
                _batchError = ReceivingStrings.BatchExpiryBad;
                Render();
                return; // sheet stays
            }
        }
        // For products where BatchRules requires a batch date, a blank expiry is refused with the
        // required error instead of saving.
        if (BatchRules.Required(pb.Draft.Product) && expd is null)
        {
            _batchError = ReceivingStrings.BatchExpiryRequired;
            Render();
            return;
        }
        _batchError = null;
        await _s.SaveBatchAsync(new BatchInput(lot.Length > 0 ? lot : null, expd));
        Render();
    }

    // ── discrepancy act save (.pdf) ──
    private async Task SaveActAsync()
    {
        // A null act means nothing to save; the screen only re-renders.
        var act = await _s.ActAsync();
        if (act is null)
        {
            Render();
            return;
        }
        try
        {
            // The PDF goes to the Downloads folder under the user profile, created if absent; a
            // file with the same name is overwritten.
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, act.FileName);
            await File.WriteAllBytesAsync(path, act.Pdf);
            _s.SetMessage(new ReceivingMessage(ReceivingMessageKind.ActSaved, path, false, null, null));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _s.SetMessage(new ReceivingMessage(ReceivingMessageKind.ActFailed, e.Message, true, null, null));
        }
        Render();
    }

    private async Task ConfirmCancelAsync()
    {
        var ok = await GarvoraDialogs.ShowAsync(this, new GarvoraDialog
        {
            Title = TsdShellStrings.CancelSession,
            Content = TsdShellStrings.CancelConfirm,
            PrimaryText = TsdShellStrings.Yes,
            SecondaryText = TsdShellStrings.No,
            IsDestructive = true,
        });
        // The session is cancelled only when the destructive primary button is chosen.
        if (ok) await _s.CancelAsync();
    }

    private UIElement LineRow(TsdLocalLine l)
    {
        // Lines for unrecognised codes show the code in place of a product name.
        string name = l.UnknownCode is { } code ? TsdShellStrings.UnknownCode(code) : l.Name;
        var info = new StackPanel();
        info.Children.Add(TsdUx.Text(name, "Garvora.Text.Body", null, false, true));
        // what was saved with the line (batch-track / expiry)
        if (_s.Batches.TryGetValue(l.LineOpId, out var batch) && !batch.IsEmpty)
            info.Children.Add(TsdUx.Caption(ReceivingStrings.BatchChip(batch.Lot ?? "—", BatchRules.ToUserDate(batch.Expiry))));
        // the warehouse the line counts into
        if (_s.LineWarehouseOf(l.LineOpId) is { } whTo)
        {
            var t = TsdUx.Caption(ReceivingStrings.LineWarehouseTo(_s.WarehouseName(whTo)));
            System.Windows.Automation.AutomationProperties.SetAutomationId(t, "tsd-line-warehouse-" + l.LineOpId);
            info.Children.Add(t);
        }
        // Pending and rejected lines get a coloured status caption; a rejected line without a code
        // shows "?".
        if (l.State == "pending")
            info.Children.Add(TsdUx.Text(TsdShellStrings.LinePending, "Garvora.Text.Caption", TsdUx.Rgb(0xE65100, 1), false, true));
        else if (l.State == "rejected")
            info.Children.Add(TsdUx.Text(TsdShellStrings.LineRejected(l.Code ?? "?"), "Garvora.Text.Caption", TsdUx.Rgb(0xC62828, 1), false, true));
        var row = TsdUx.Split(info,
            TsdUx.Text(ReceivingMath.FmtQty(l.QtyDelta), "Garvora.Text.Body", null, true, false));
        row.Margin = new Thickness(0, 6, 0, 6);
        return TsdUx.Group("tsd-line-" + l.LineOpId, row, name);
    }

    private UIElement ProgressRowView(ProgressRow r)
    {
        // The name comes from the unknown code if present, otherwise the product name, otherwise
        // the row key.
        string name = r.UnknownCode is not null ? TsdShellStrings.UnknownCode(r.UnknownCode)
            : r.ProductId is { } pid ? _s.NameOf(pid)
            : r.Key;
        (string label, uint color) = r.Status switch
        {
            RowStatus.Short => (ReceivingStrings.StatusShort(ReceivingMath.FmtQty(-r.Diff)), 0xFFE65100),
            RowStatus.Over => (ReceivingStrings.StatusOver(ReceivingMath.FmtQty(r.Diff)), 0xFFC62828),
            RowStatus.Extra => (ReceivingStrings.StatusExtra, 0xFFC62828),
            RowStatus.Unknown => (ReceivingStrings.StatusUnknown, 0xFF757575),
            RowStatus.Match => (ReceivingStrings.StatusMatch, 0xFF2E7D32),
            _ => (ReceivingStrings.StatusWaiting, 0xFF757575),
        };
        // The caption shows fact against plan when the row has a plan, otherwise the fact quantity
        // alone.
        var info = TsdUx.Column(2, TsdUx.Text(name, "Garvora.Text.Body", null, false, true),
            TsdUx.Caption(r.Plan is { } p ? ReceivingStrings.PlanFact(ReceivingMath.FmtQty(r.Fact), ReceivingMath.FmtQty(p))
                : ReceivingMath.FmtQty(r.Fact)));
        var row = TsdUx.Split(info, TsdUx.Pill(label, color, "tsd-receiving-status-" + r.Key));
        row.Margin = new Thickness(0, 6, 0, 6);
        return TsdUx.Group("tsd-receiving-row-" + r.Key, row, name);
    }

    // the notice shown for each outcome of the session
    private static string MessageText(ReceivingMessage m) => m.Kind switch
    {
        ReceivingMessageKind.Text or ReceivingMessageKind.Journal => m.Arg ?? "",
        ReceivingMessageKind.OverPlanScan => ReceivingStrings.OverPlanScan(m.Arg),
        ReceivingMessageKind.ExtraScan => ReceivingStrings.ExtraScan(m.Arg),
        ReceivingMessageKind.BatchExpired => ReceivingStrings.BatchExpired,
        ReceivingMessageKind.BoxLater => ReceivingStrings.BoxLater,
        ReceivingMessageKind.UnknownCode => TsdShellStrings.UnknownCode(m.Arg),
        ReceivingMessageKind.SeveralProducts => TsdShellStrings.SeveralProducts(m.Arg),
        ReceivingMessageKind.NotProductCode => TsdShellStrings.NotProductCode,
        ReceivingMessageKind.BadScan => TsdShellStrings.BadScan,
        ReceivingMessageKind.Posted => m.Arg is { } docs ? ReceivingStrings.PostedDocs(docs) : TsdShellStrings.Posted,
        ReceivingMessageKind.PostFailed => TsdShellStrings.PostFailed(m.Arg),
        ReceivingMessageKind.PostNeedsNetwork => TsdShellStrings.PostNeedsNetwork,
        ReceivingMessageKind.PoReceivedFull => ReceivingStrings.PoReceivedFull,
        ReceivingMessageKind.PoReceivedPartial => ReceivingStrings.PoReceivedPartial(m.Arg),
        ReceivingMessageKind.PoOrders => ReceivingStrings.PoOrdersTitle + "\n" + string.Join("\n",
            (m.Orders ?? Array.Empty<PoOrderOutcome>()).Select(o =>
                o.Status == "received" ? ReceivingStrings.PoOrderReceived(o.No)
                : o.Status == "unchanged" ? ReceivingStrings.PoOrderUnchanged(o.No)
                : ReceivingStrings.PoOrderPartial(o.No))),
        ReceivingMessageKind.SubstituteDone => ReceivingStrings.SubstituteDone(m.Arg, m.Planned),
        ReceivingMessageKind.ActSaved => ReceivingStrings.ActSaved(m.Arg),
        ReceivingMessageKind.ActNoPlan => ReceivingStrings.ActNoPlan,
        ReceivingMessageKind.ActFailed => ReceivingStrings.ActFailed(m.Arg),
        _ => m.Arg ?? "",
    };
}
