/*
 * A WPF control that drives one MarkingSession for a marking operation. Scanner events and codes
 * typed in and confirmed with Enter both go through the context's hub to the session. Render
 * rebuilds the whole body from session state after a scan, after awaited button actions, and on
 * the session's Changed event. The hub claim is taken on Loaded and released on Unloaded, together
 * with stopping the camera, so scans reach this screen only while it is loaded. Buttons are
 * enabled from Closed, Online, Posting, Status and the line count.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Garvora.Scan;
using Garvora.Scan.Camera;
using Garvora.Scan.Windows.Camera;
using Garvora.Tsd.Marking;
using Garvora.Tsd.Shell;
using Garvora.Tsd.Strings;
using Garvora.Tsd.UI.Common;
using Garvora.UI.Controls;
using Garvora.UI.Theme;
using static Garvora.Tsd.UI.Marking.MarkingScreens;

namespace Garvora.Tsd.UI.Marking;

/// <summary>Сессия маркировки на ТСД — три операции одного экрана.
/// Ввод кода всегда виден; в «размещении» — текущий короб и «следующий короб»;
/// список строк со счётом, отмена последней, сдача и проводка сессии,
/// отмена сессии и «Перемаркировать».</summary>
public sealed class MarkingSessionScreen : UserControl
{
    /// <summary>
    /// _body is emptied and refilled on every render, while _camera and _code persist across
    /// renders so the camera view and typed text survive. _claim holds the hub subscription, and
    /// _queued marks a pending render.
    /// </summary>
    private readonly TsdOperationContext _ctx;
    private readonly MarkingSession _m;
    private readonly StackPanel _body = new() { Margin = new Thickness(16, 8, 16, 16) };
    private readonly ContentControl _camera = new() { Focusable = false };
    private readonly TextBox _code = new() { MinHeight = 48, VerticalContentAlignment = VerticalAlignment.Center };
    private IDisposable? _claim;
    private bool _queued;

    public MarkingSessionScreen(TsdOperationContext ctx)
    {
        _ctx = ctx;
        _m = MarkingSession.For(ctx, MarkingStringsTexts.Instance);
        // Changed can fire many times in a row, so Queue folds the notifications into one deferred
        // render.
        _m.Changed += Queue;
        AutomationProperties.SetAutomationId(_code, "tsd-scan-input");
        AutomationProperties.SetName(_code, TsdShellStrings.CodeField);
        // On Enter the trimmed text is taken and the field is cleared before submitting. Blank
        // input is dropped, and other text goes to the hub as a manual entry, so it follows the
        // same claim handler as a scanned code.
        _code.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            var t = _code.Text.Trim();
            _code.Text = "";
            if (t.Length > 0) ctx.Hub.SubmitManual(t);
        };
        // Tells the context whether keyboard text entry is active, tracked by focus on the code
        // field.
        _code.GotKeyboardFocus += (_, _) => ctx.SetTextInputActive(true);
        _code.LostKeyboardFocus += (_, _) => ctx.SetTextInputActive(false);
        var lead = TsdShellStrings.Table[TsdShellText.OpKey(ctx.Kind)];
        Content = TsdUx.Group(
            "tsd-marking-session",
            new ScreenScaffold
            {
                Title = lead,
                BackCommand = new RelayCommand(ctx.Close),
                Actions = TsdUx.Row(
                    TsdUx.IconButton("\uE722", TsdShellStrings.Camera, "tsd-camera-toggle", ToggleCamera)),
                Content = new ScrollViewer { Content = _body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            }, lead);
        Loaded += (_, _) =>
        {
            // ??= prevents a second claim if Loaded fires again. Each hub event is marshalled to
            // the dispatcher, awaited through ScanAsync, and then rendered.
            _claim ??= _ctx.Hub.Claim(e => Dispatcher.BeginInvoke(async () =>
            {
                await _m.ScanAsync(e, _ctx.ClassifyOptions);
                Render();
            }));
            Render();
        };
        Unloaded += (_, _) =>
        {
            // Nulling the claim lets the next Loaded claim again. The camera stop is not awaited.
            _claim?.Dispose();
            _claim = null;
            if (_camera.Content is CameraScannerView cv) cv.StopAsync();
        };
        // Builds an initial body so the control has content before it loads.
        Render();
    }

    private void Queue()
    {
        // While a render is pending, further notifications are ignored. The flag is reset before
        // Render runs, so a change raised during Render queues one more pass.
        if (_queued) return;
        _queued = true;
        Dispatcher.BeginInvoke(() => { _queued = false; Render(); });
    }

    private void ToggleCamera()
    {
        // A second toggle stops the open view without awaiting and removes it. Otherwise a
        // continuous-mode view is bound to the hub and the station id.
        if (_camera.Content is CameraScannerView open)
        {
            open.StopAsync();
            _camera.Content = null;
            return;
        }
        _camera.Content = new CameraScannerView
        {
            Hub = _ctx.Hub, DeviceId = _ctx.Who.StationId,
            Mode = CameraScanMode.Continuous, Height = 240,
            Margin = new Thickness(0, 0, 0, 8),
        };
        Render();
    }

    // ── render ─────────────────────────────────────────────────────────

    private void Render()
    {
        // Every pass starts from an empty body, so nothing from the previous state lingers.
        _body.Children.Clear();
        if (!_m.Online)
            _body.Children.Add(Banner(MarkingStrings.NeedNetwork, StatusTone.Warning));

        // Aggregation shows the current box and its count once a box is set, and asks for a box
        // first until then.
        var hint = _m.Kind switch
        {
            TsdOperationKind.MarkingAggregate
                => _m.Box is { } b ? MarkingStrings.CurrentBox(b, _m.BoxCount) : MarkingStrings.ScanBoxFirst,
            TsdOperationKind.MarkingDisaggregate => MarkingStrings.DisHint,
            _ => MarkingStrings.IntroHint,
        };
        _body.Children.Add(TsdUx.Group("tsd-marking-hint",
            TsdUx.Text(hint, "Garvora.Text.Body", bold: true, wrap: true), hint));

        // короб и «следующий» — в «размещении»
        if (_m.Kind == TsdOperationKind.MarkingAggregate && _m.Box is not null)
        {
            // Next box is offered only in aggregation with a current box, and is disabled once the
            // session is closed.
            _body.Children.Add(TsdUx.Wrap(TsdUx.Button(
                MarkingStrings.NextBox, "tsd-marking-next-box",
                () => { _m.NextBox(); Render(); },
                enabled: !_m.Closed)));
        }

        // The persistent camera host and code field can be added again because Clear detached them
        // from the previous pass.
        _body.Children.Add(_camera);
        _code.IsEnabled = !_m.Closed;
        _body.Children.Add(TsdUx.Column(2,
            TsdUx.Caption(TsdShellStrings.CodeField), _code));

        // Session errors always show as danger, while a message's tone follows its Error flag.
        if (_m.Session?.Error is { } sessErr)
            _body.Children.Add(Banner(TsdShellStrings.SessionErrorText(sessErr), StatusTone.Danger));
        if (_m.Message is { } msg)
            _body.Children.Add(Banner(
                MessageText(msg), msg.Error ? StatusTone.Danger : StatusTone.Info, "tsd-marking-message"));
        if (_m.Status == TsdSessionStatus.Submitted)
            _body.Children.Add(Banner(TsdShellStrings.SubmittedNote, StatusTone.Neutral, "tsd-session-submitted"));

        var list = new StackPanel();
        var lines = _m.Lines;
        if (lines.Count == 0)
            list.Children.Add(TsdUx.Muted(TsdShellStrings.EmptyLines));
        foreach (var line in lines)
        {
            var stack = new StackPanel();
            stack.Children.Add(TsdUx.Text(
                line.UnknownCode is { } uc ? TsdShellStrings.UnknownCode(uc) : line.Name,
                "Garvora.Text.Body", wrap: true));
            // A single code is shown shortened, and several are shown as a count, so three codes
            // read "3 × КМ".
            var codes = line.Codes;
            if (codes.Count > 0)
                stack.Children.Add(TsdUx.Caption(
                    codes.Count == 1 ? MarkingRules.Short(codes[0]) : $"{codes.Count} × КМ"));
            // The SSCC caption appears only when the session links this line to a box.
            if (_m.LineBox(line.LineOpId) is { } sscc)
                stack.Children.Add(TsdUx.Caption("SSCC " + sscc));
            // A rejected line shows "?" when it has no code.
            if (line.State is "pending")
                stack.Children.Add(TsdUx.Text(TsdShellStrings.LinePending, "Garvora.Text.Caption",
                    TsdUx.Rgb(0xE65100, 1), wrap: true));
            else if (line.State is "rejected")
                stack.Children.Add(TsdUx.Text(TsdShellStrings.LineRejected(line.Code ?? "?"),
                    "Garvora.Text.Caption", TsdUx.Rgb(0xC62828, 1), wrap: true));
            var row = TsdUx.Split(stack, TsdUx.Text(SessionQty(line.QtyDelta), "Garvora.Text.Body", bold: true));
            row.Margin = new Thickness(0, 6, 0, 6);
            // Each row's test group id is derived from the line op id.
            list.Children.Add(TsdUx.Group("tsd-line-" + line.LineOpId, row, line.Name));
        }
        _body.Children.Add(TsdUx.Divider());
        // Undo runs without being awaited and is not followed by a Render here; it is enabled only
        // for an open session with lines.
        _body.Children.Add(TsdUx.Split(
            TsdUx.Text(TsdShellStrings.LinesCount(lines.Count), "Garvora.Text.Body", bold: true, wrap: true),
            TsdUx.Button("↶ " + TsdShellStrings.UndoLast, "tsd-undo-last",
                () => _ = _m.UndoAsync(), enabled: !_m.Closed && lines.Count > 0)));
        _body.Children.Add(TsdUx.Group("tsd-marking-lines", list, TsdShellStrings.LinesCount(lines.Count)));

        var actions = TsdUx.Wrap();
        // A submitted session offers Post, enabled only while online and not already posting. An
        // open session offers Submit once it has lines, and a closed session that isn't submitted
        // gets neither.
        if (_m.Status == TsdSessionStatus.Submitted)
        {
            var post = new LoadingButton
            {
                Label = TsdShellStrings.Post,
                IsLoading = _m.Posting, IsEnabled = _m.Online && !_m.Posting,
                MinHeight = 48,
            };
            post.SetResourceReference(StyleProperty, "Garvora.Style.PrimaryButton");
            post.TestId("tsd-session-post");
            post.Click += async (_, _) => { await _m.PostAsync(); Render(); };
            actions.Children.Add(post);
        }
        else if (!_m.Closed)
        {
            actions.Children.Add(TsdUx.Button(TsdShellStrings.Submit, "tsd-session-submit",
                async () => { await _m.SubmitAsync(); Render(); },
                ButtonKind.Primary, enabled: lines.Count > 0));
        }
        // Cancel needs an open session that already has an id.
        if (!_m.Closed && _m.SessionId is not null)
            actions.Children.Add(Pad(TsdUx.Button(TsdShellStrings.CancelSession, "tsd-session-cancel",
                () => _ = ConfirmCancelAsync())));
        // Relabel appears only when the context supplies OpenPanel, and it opens the
        // marking.relabel panel.
        var open = _ctx.OpenPanel;
        if (open is not null)
            actions.Children.Add(Pad(TsdUx.Button(MarkingStrings.Relabel, "tsd-marking-relabel",
                () => open("marking.relabel"))));
        actions.Margin = new Thickness(0, 12, 0, 0);
        _body.Children.Add(actions);
    }

    /// <summary>
    /// Invariant culture with up to three decimals and trailing zeros dropped: 2.5 gives "2.5", 3.0
    /// gives "3", and 1.23456 gives "1.235".
    /// </summary>
    private static string SessionQty(double q) => q.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Adds an 8-unit left gap between buttons in the action row and returns the element for inline
    /// use.
    /// </summary>
    private static T Pad<T>(T e) where T : FrameworkElement
    {
        e.Margin = new Thickness(8, 0, 0, 0);
        return e;
    }

    /// <summary>
    /// The session is cancelled only when the destructive confirmation dialog returns true, and no
    /// Render follows here.
    /// </summary>
    private async Task ConfirmCancelAsync()
    {
        if (await GarvoraDialogs.ShowAsync(this, new GarvoraDialog
        {
            Title = TsdShellStrings.CancelSession,
            Content = TsdShellStrings.CancelConfirm,
            PrimaryText = TsdShellStrings.Yes,
            SecondaryText = TsdShellStrings.No,
            IsDestructive = true,
        }))
            await _m.CancelAsync();
    }
}
