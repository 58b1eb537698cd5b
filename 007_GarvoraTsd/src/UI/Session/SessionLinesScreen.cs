/*
 * Binds a SessionLinesModel to a WPF screen for every operation kind the model lists. Typed codes
 * and camera reads go to the scan hub, and the screen's claim on the hub delivers scans to OnScan,
 * which awaits the model and re-renders. The model's Changed event, and client changes for this
 * session id, go through Queue, which merges bursts into one dispatched Render. Render rebuilds
 * chips, message, line rows and footer from model state on every call. The scanner claim and
 * client subscription exist only between Loaded and Unloaded.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Garvora.Scan;
using Garvora.Scan.Camera;
using Garvora.Scan.Windows.Camera;
using Garvora.Tsd.Shell;
using Garvora.Tsd.Strings;
using Garvora.Tsd.UI.Common;
using Garvora.UI.Controls;
using Garvora.UI.Theme;

namespace Garvora.Tsd.UI.Session;

/// <summary>WIN-12 · Экран сессии строк: скан → локальная сессия, затем отправка или проведение
/// (<see cref="SessionLinesModel"/>).</summary>
[TsdUiModule(-1000)]
public static class SessionLinesModule
{
    public const string Owner = "WIN-12 · tsd-session";

    /// <summary>Регистрирует экран для всех операций из <see cref="SessionLinesModel.Kinds"/>.</summary>
    public static void Register(OperationRegistry registry)
    {
        foreach (var kind in SessionLinesModel.Kinds)
            registry.Register(kind, Owner, ctx => new SessionLinesScreen(ctx));
    }
}

/// <summary>WIN-12 · Экран сессии строк: ввод кода вручную, сканером или камерой, набор строк с
/// отменой последней, ввод количества, итог «N строк», отмена сессии с подтверждением, отправка или
/// проведение.</summary>
public sealed class SessionLinesScreen : UserControl
{
    private readonly TsdOperationContext _ctx;
    private readonly SessionLinesModel _m;
    private readonly TextBox _code;
    private readonly TextBox _qty;
    private readonly StackPanel _chips = new();
    /// <summary>
    /// Holds a CameraScannerView while the camera is on and null otherwise; ToggleCamera, Render
    /// and Unloaded check its content to tell whether a camera is running.
    /// </summary>
    private readonly ContentControl _camera = new() { Focusable = false };
    private readonly TextBlock _message = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(16, 4, 16, 4) };
    private readonly TextBlock _count = new() { FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
    private readonly Button _undo;
    private readonly StackPanel _lines = new();
    private readonly StackPanel _footer = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
    private readonly Button _cancel;
    private readonly Button _add;
    private readonly ScreenScaffold _scaffold;
    /// <summary>
    /// Scanner claim held while loaded; the ??= in Loaded keeps a second Loaded without an Unloaded
    /// from claiming twice.
    /// </summary>
    private IDisposable? _claim;
    /// <summary>
    /// True while a Render is posted but has not run yet, so several changes before the dispatcher
    /// gets to it produce one Render.
    /// </summary>
    private bool _queued;
    /// <summary>
    /// Caption plus quantity box; Render collapses the whole column when the model does not allow
    /// manual quantity.
    /// </summary>
    private readonly FrameworkElement _qtyBox;

    /// <summary>Создаёт экран сессии для операции.</summary>
    public SessionLinesScreen(TsdOperationContext ctx)
    {
        _ctx = ctx;
        _m = new SessionLinesModel(ctx);
        // Model changes are not rendered directly but merged through Queue.
        _m.Changed += Queue;

        _code = new TextBox { MinHeight = 48, VerticalContentAlignment = VerticalAlignment.Center };
        AutomationProperties.SetAutomationId(_code, "tsd-scan-input");
        AutomationProperties.SetName(_code, TsdShellStrings.CodeField);
        _code.ToolTip = TsdShellStrings.ScanHint;
        // Enter отправляет введённый код.
        _code.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; SubmitTyped(); } };
        // The context is told whenever a text box holds keyboard focus; the quantity box reports
        // the same way.
        _code.GotKeyboardFocus += (_, _) => _ctx.SetTextInputActive(true);
        _code.LostKeyboardFocus += (_, _) => _ctx.SetTextInputActive(false);

        _qty = new TextBox { MinHeight = 48, Width = 96, VerticalContentAlignment = VerticalAlignment.Center };
        AutomationProperties.SetAutomationId(_qty, "tsd-qty-stepper");
        AutomationProperties.SetName(_qty, TsdShellStrings.Quantity);
        _qty.Text = _m.QtyText;
        _qty.TextChanged += (_, _) =>
        {
            // Ввод и вставка очищаются фильтром количества, курсор остаётся в пределах текста.
            var filtered = SessionLinesModel.FilterQty(_qty.Text);
            if (filtered != _qty.Text)
            {
                var caret = _qty.CaretIndex;
                // Setting Text raises TextChanged again; on that pass the text is already
                // filtered, so only the model is updated.
                _qty.Text = filtered;
                // For example, with the caret at 5 and a filtered result of length 3, the caret
                // moves to 3.
                _qty.CaretIndex = Math.Min(caret, filtered.Length);
            }
            // The model always receives the filtered text, whether or not anything was removed.
            _m.QtyText = filtered;
        };
        _qty.GotKeyboardFocus += (_, _) => _ctx.SetTextInputActive(true);
        _qty.LostKeyboardFocus += (_, _) => _ctx.SetTextInputActive(false);

        _add = TsdUx.Button(TsdShellStrings.Add, "tsd-scan-add", SubmitTyped);
        // The undo task is discarded, and unlike the submit and post buttons this handler does not
        // call Render itself.
        _undo = TsdUx.Button("↶ " + TsdShellStrings.UndoLast, "tsd-undo-last", () => _ = _m.UndoAsync());
        _cancel = TsdUx.Button(TsdShellStrings.CancelSession, "tsd-session-cancel", () => _ = ConfirmCancelAsync());

        var top = new DockPanel { Margin = new Thickness(16, 8, 16, 8) };
        DockPanel.SetDock(_add, Dock.Right);
        _add.Margin = new Thickness(8, 0, 0, 0);
        top.Children.Add(_add);
        _qtyBox = TsdUx.Column(2, TsdUx.Caption(TsdShellStrings.Quantity), _qty);
        _qtyBox.Margin = new Thickness(8, 0, 0, 0);
        DockPanel.SetDock(_qtyBox, Dock.Right);
        top.Children.Add(_qtyBox);
        // The right-docked button and quantity column are added first, so the code column, added
        // last, fills the remaining width.
        top.Children.Add(TsdUx.Column(2, TsdUx.Caption(TsdShellStrings.CodeField), _code));

        var summary = TsdUx.Split(_count, _undo);
        summary.Margin = new Thickness(16, 4, 16, 4);

        var actions = new DockPanel();
        var header = new StackPanel();
        header.Children.Add(_chips);
        header.Children.Add(_camera);
        header.Children.Add(top);
        header.Children.Add(_message);
        header.Children.Add(summary);
        header.Children.Add(TsdUx.Divider());
        DockPanel.SetDock(header, Dock.Top);
        actions.Children.Add(header);

        var foot = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(_cancel, Dock.Left);
        foot.Children.Add(_cancel);
        foot.Children.Add(_footer);
        DockPanel.SetDock(foot, Dock.Bottom);
        actions.Children.Add(foot);

        // The header docked at the top and the footer docked at the bottom come first, so this
        // scroll viewer, added last, takes the space between them.
        actions.Children.Add(new ScrollViewer { Content = TsdUx.Group("tsd-lines", _lines, TsdShellStrings.LinesCount(0)), VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(16, 0, 16, 0) });

        var camBtn = TsdUx.IconButton("\uE722", TsdShellStrings.Camera, "tsd-camera-toggle", ToggleCamera);

        _scaffold = new ScreenScaffold
        {
            Title = TsdShellStrings.Table[TsdShellText.OpKey(ctx.Kind)],
            BackCommand = new RelayCommand(ctx.Close),
            Actions = TsdUx.Row(camBtn),
            Content = actions,
        };
        Content = TsdUx.Group("tsd-session", _scaffold, _scaffold.Title);

        Loaded += (_, _) =>
        {
            // Subscriptions made here are undone in Unloaded, so a screen removed and shown again
            // subscribes once more instead of twice.
            _claim ??= _ctx.Hub.Claim(OnScan);
            _ctx.Client.Changed += OnSessionChanged;
            Render();
        };
        Unloaded += (_, _) =>
        {
            _claim?.Dispose();
            _claim = null;
            _ctx.Client.Changed -= OnSessionChanged;
            // The camera is stopped without waiting for the stop to finish.
            if (_camera.Content is CameraScannerView cam) cam.StopAsync();
        };
        // Renders once during construction so the screen has content before Loaded, which renders
        // again with the state at that time.
        Render();
    }

    /// <summary>
    /// Scans are handled on the screen's dispatcher, and Render runs after the model finishes, so a
    /// scan is shown even without a Changed event.
    /// </summary>
    private void OnScan(ScanEvent e) => Dispatcher.BeginInvoke(async () =>
    {
        await _m.HandleScanAsync(e);
        Render();
    });

    private void OnSessionChanged(string id)
    {
        // Changes to other sessions are ignored.
        if (id == _m.SessionId) Queue();
    }

    private void Queue()
    {
        if (_queued) return;
        _queued = true;
        Dispatcher.BeginInvoke(() =>
        {
            // The flag is cleared before Render, so a change raised during this Render queues
            // another pass instead of being lost.
            _queued = false;
            Render();
        });
    }

    private void SubmitTyped()
    {
        // The box is cleared even for blank input. Whitespace-only text is dropped, and other text
        // goes to the hub as a manual entry rather than straight to the model.
        var raw = _code.Text.Trim();
        _code.Text = "";
        if (raw.Length > 0) _ctx.Hub.SubmitManual(raw);
    }

    private void ToggleCamera()
    {
        // A second press stops and removes the running view. Once the session is closed, no new
        // view is started.
        if (_camera.Content is CameraScannerView live)
        {
            live.StopAsync();
            _camera.Content = null;
            return;
        }
        if (_m.Closed) return;
        _camera.Content = new CameraScannerView
        {
            Hub = _ctx.Hub,
            DeviceId = _ctx.Who.StationId,
            Mode = CameraScanMode.AlwaysOn,
            Height = 260,
            Margin = new Thickness(16, 8, 16, 0),
        };
    }

    private async System.Threading.Tasks.Task ConfirmCancelAsync()
    {
        // The model is cancelled only when the destructive confirmation dialog returns true.
        if (await GarvoraDialogs.ShowAsync(this, new GarvoraDialog
        {
            Title = TsdShellStrings.CancelSession,
            Content = TsdShellStrings.CancelConfirm,
            PrimaryText = TsdShellStrings.Yes,
            SecondaryText = TsdShellStrings.No,
            IsDestructive = true,
        })) { await _m.CancelAsync(); }
    }

    /// <summary>
    /// Clears and recreates chips, line rows and footer on every call, so any state that must
    /// survive a render has to live in the model.
    /// </summary>
    private void Render()
    {
        var closed = _m.Closed;
        var session = _m.Session;

        _chips.Children.Clear();
        // Chips appear in a fixed order: session error, offline, then submitted.
        if (session?.Error != null) _chips.Children.Add(Chip(TsdShellStrings.SessionErrorText(session.Error), StatusTone.Danger, "tsd-session-error"));
        if (!_ctx.Online()) _chips.Children.Add(Chip(TsdShellStrings.Offline, StatusTone.Warning, null));
        if (_m.Status == TsdSessionStatus.Submitted) _chips.Children.Add(Chip(TsdShellStrings.SubmittedNote, StatusTone.Info, "tsd-session-submitted"));

        // Closing the session also shuts a running camera, which matches ToggleCamera refusing to
        // open one while closed.
        if (closed && _camera.Content is CameraScannerView cam)
        {
            cam.StopAsync();
            _camera.Content = null;
        }
        _code.IsEnabled = !closed;
        _add.IsEnabled = !closed;
        _qtyBox.Visibility = _m.AllowManualQty ? Visibility.Visible : Visibility.Collapsed;
        _qty.IsEnabled = !closed;
        // The model's quantity is written back only when the box lacks keyboard focus, so a render
        // while the user types does not overwrite their edit.
        if (_qty.Text != _m.QtyText && !_qty.IsKeyboardFocused) _qty.Text = _m.QtyText;

        if (_m.Message is { } msg)
        {
            _message.Text = MessageText(msg);
            _message.Visibility = Visibility.Visible;
            if (msg.Error) _message.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.Danger.Brush");
            else _message.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.Success.Brush");
        }
        else _message.Visibility = Visibility.Collapsed;

        _count.Text = TsdShellStrings.LinesCount(_m.LinesCount);
        _undo.IsEnabled = _m.CanUndo;

        _lines.Children.Clear();
        var lines = _m.Lines;
        // An empty session shows a muted placeholder instead of rows.
        if (lines.Count == 0) _lines.Children.Add(TsdUx.Muted(TsdShellStrings.EmptyLines));
        foreach (var l in lines)
            _lines.Children.Add(LineRow(l));

        _cancel.IsEnabled = _m.CanCancel;

        _footer.Children.Clear();
        // Post replaces Submit when ShowPost is true. It is disabled while offline or while a post
        // is running, and it shows a loading state taken from Posting.
        if (_m.ShowPost)
        {
            var post = new LoadingButton
            {
                Label = TsdShellStrings.Post,
                IsLoading = _m.Posting,
                IsEnabled = _ctx.Online() && !_m.Posting,
                MinHeight = 48,
            };
            post.SetResourceReference(FrameworkElement.StyleProperty, "Garvora.Style.PrimaryButton");
            post.TestId("tsd-session-post");
            // A new button is built on each render, so the handler awaits PostAsync and then calls
            // Render to show the updated Posting and status.
            post.Click += async (_, _) => { await _m.PostAsync(); Render(); };
            _footer.Children.Add(post);
        }
        else _footer.Children.Add(TsdUx.Button(TsdShellStrings.Submit, "tsd-session-submit", async () => { await _m.SubmitAsync(); Render(); }, ButtonKind.Primary, _m.CanSubmit));
    }

    private static string MessageText(SessionLinesMessage m)
    {
        // A journal write error shows its argument text as is, falling back to a fixed word when it is
        // null.
        if (m.Kind == SessionLinesMessageKind.Journal) return m.Arg ?? "journal";
        var key = TsdShellText.MessageKey(m.Kind);
        var argName = TsdShellText.MessageArgName(m.Kind);
        // Kinds without an argument name use the plain string; other kinds insert Arg into the
        // string under that name.
        if (argName is null) return TsdShellStrings.Table[key];
        return TsdShellStrings.Table.Format(key, (argName, m.Arg!));
    }

    /// <summary>
    /// Same chip as the receiving banner, but with a 16-unit inset on both sides to line up with
    /// the screen's other margins.
    /// </summary>
    private static StatusChip Chip(string label, StatusTone tone, string? id)
    {
        var c = new StatusChip { Label = label, Tone = tone, Margin = new Thickness(16, 4, 16, 0), HorizontalAlignment = HorizontalAlignment.Left };
        if (id != null) c.TestId(id);
        return c;
    }

    private UIElement LineRow(TsdLocalLine l)
    {
        // Lines with an unknown code show that code instead of the name, and the same text names
        // the row's group.
        var name = l.UnknownCode is { } unknown ? TsdShellStrings.UnknownCode(unknown) : l.Name;
        var stack = new StackPanel();
        stack.Children.Add(TsdUx.Text(name, "Garvora.Text.Body", null, false, true));
        // Only the states "pending" and "rejected" add a caption, in the warning or danger colour;
        // a rejected line without a code shows "?".
        if (l.State == "pending")
        {
            var p = TsdUx.Caption(TsdShellStrings.LinePending);
            p.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.Warning.Brush");
            stack.Children.Add(p);
        }
        else if (l.State == "rejected")
        {
            var r = TsdUx.Caption(TsdShellStrings.LineRejected(l.Code ?? "?"));
            r.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.Danger.Brush");
            stack.Children.Add(r);
        }
        var qty = TsdUx.Text(SessionLinesModel.QtyLabel(l.QtyDelta, l.Unit), "Garvora.Text.Body", null, true, false);
        qty.VerticalAlignment = VerticalAlignment.Center;
        var row = TsdUx.Split(stack, qty);
        row.Margin = new Thickness(0, 6, 0, 6);
        // The group id includes LineOpId, so each row gets its own test id.
        return TsdUx.Group("tsd-line-" + l.LineOpId, row, name);
    }
}
