/*
 * Overlays a round mic button and a collapsible assistant panel on top of the host content, and
 * redraws that panel from the VoiceSession state. User actions (mic taps, typed text, choice
 * buttons, Escape, close) call the session's fire-and-forget async methods and never change the UI
 * directly. The panel refreshes only when the session raises StateChanged, or when the local
 * _typing flag flips, and each refresh rebuilds the panel body from scratch. The view subscribes
 * to the session only while it is loaded, so it receives state changes only between Loaded and
 * Unloaded.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Garvora.UI.Controls;
using Garvora.UI.Strings;
using Garvora.Voice;
using Garvora.Voice.Windows.Speech;
using Garvora.Voice.Windows.Strings;
using Garvora.Voice.Windows.Tts;

namespace Garvora.Voice.Windows.Ui;

/// <summary>Mic button + confirmation panel overlaid on the host content.</summary>
public sealed class VoiceAssistantView : Grid
{
    private const double MicSize = 56;

    private readonly VoiceSession _session;
    private readonly Button _mic;
    private readonly Border _panel;
    private readonly StackPanel _body = new();
    /// <summary>
    /// Created once and moved between rebuilt rows, so typed text and focus survive each re-render.
    /// </summary>
    private readonly TextBox _draft = new() { MinHeight = 40, VerticalContentAlignment = VerticalAlignment.Center };

    /// <summary>Textbox mode after "type instead".</summary>
    private bool _typing;

    public VoiceAssistantView(VoiceSession session, UIElement content, Thickness? micMargin = null,
        HorizontalAlignment side = HorizontalAlignment.Right)
    {
        _session = session;
        // Only an explicit Left side gets a left offset; Right, Center and Stretch all fall back
        // to the right-hand default.
        var margin = micMargin ?? (side == HorizontalAlignment.Left
            ? new Thickness(20, 0, 0, 20)
            : new Thickness(0, 0, 20, 20));

        Children.Add(content);

        _mic = new Button
        {
            Width = MicSize,
            Height = MicSize,
            Margin = margin,
            HorizontalAlignment = side,
            VerticalAlignment = VerticalAlignment.Bottom,
            ToolTip = VoiceStrings.MicHint,
        };
        _mic.SetResourceReference(FrameworkElement.StyleProperty, "Garvora.Style.PrimaryButton");
        _mic.Template = RoundTemplate();
        _mic.Click += (_, _) => OnMicTap();
        AutomationProperties.SetName(_mic, VoiceStrings.Title);
        Children.Add(_mic);

        // The bottom margin lifts the panel above the mic plus a 12-pixel gap; with the default
        // margin that is 20 + 56 + 12 = 88.
        _panel = new Border
        {
            Width = 380,
            MaxHeight = 460,
            Margin = new Thickness(margin.Left, 0, margin.Right, margin.Bottom + MicSize + 12),
            Padding = new Thickness(16),
            HorizontalAlignment = side,
            VerticalAlignment = VerticalAlignment.Bottom,
            CornerRadius = new CornerRadius(14),
            BorderThickness = new Thickness(1),
            Visibility = Visibility.Collapsed,
            Child = new ScrollViewer { Content = _body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
        };
        _panel.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.Surface.Brush");
        _panel.SetResourceReference(Border.BorderBrushProperty, "Garvora.Brand.Border.Brush");
        AutomationProperties.SetName(_panel, VoiceStrings.Title);
        Children.Add(_panel);

        _draft.MaxLength = 400;
        _draft.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            Send();
        };
        AutomationProperties.SetName(_draft, VoiceStrings.TypeInstead);

        // Tunnelling preview event, so Escape is caught even while a child such as the textbox has
        // focus; it is left unhandled when the panel is collapsed.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape || _panel.Visibility != Visibility.Visible) return;
            e.Handled = true;
            Close();
        };

        // Renders the current state on load, so the view is correct even if the state changed
        // while it was unloaded.
        Loaded += (_, _) => { _session.StateChanged += OnState; Render(_session.State); };
        // Unsubscribing here stops the session from calling into a view that has left the tree.
        Unloaded += (_, _) => _session.StateChanged -= OnState;
    }

    /// <summary>Shows or hides the mic; hiding it cancels the session.</summary>
    public bool MicVisible
    {
        get => _mic.Visibility == Visibility.Visible;
        set
        {
            _mic.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            // Cancelling is not awaited; the setter returns before the session finishes.
            if (!value) _ = _session.CancelAsync();
        }
    }

    private void OnState(VoiceUiState s)
    {
        // Off the UI thread, the render is queued and re-reads _session.State at run time, so it
        // draws the latest state rather than the possibly stale argument.
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(() => Render(_session.State)); return; }
        Render(s);
    }

    private void OnMicTap()
    {
        // The mic acts as a toggle that depends on the phase: stop while listening, cancel a
        // pending command or error, and start from Idle. Processing and any other phase ignore
        // taps.
        switch (_session.State.Phase)
        {
            case VoicePhase.Listening: _ = _session.StopListeningAsync(); break;
            case VoicePhase.CommandRecognized:
            case VoicePhase.Error: _ = _session.CancelAsync(); break;
            case VoicePhase.Idle:
                _typing = false;
                _ = _session.StartListeningAsync(false);
                break;
        }
    }

    private void Close()
    {
        _typing = false;
        _ = _session.CancelAsync();
        // Cancel is started before Dismiss and is not awaited.
        _session.Dismiss();
    }

    private void Send()
    {
        var text = _draft.Text.Trim();
        if (text.Length == 0) return;
        // The box is cleared before submitting, so a second Enter with no new text returns early
        // instead of resending.
        _draft.Text = "";
        _ = _session.SubmitTextAsync(text);
    }

    private void Render(VoiceUiState s)
    {
        _mic.Content = new GarvoraIcon { Glyph = s.Phase == VoicePhase.Listening ? "\uE71A" : "\uE720", FontSize = 22 };
        var name = s.Phase == VoicePhase.Listening ? VoiceStrings.Listening : VoiceStrings.Title;
        AutomationProperties.SetName(_mic, name);
        _mic.ToolTip = s.Phase == VoicePhase.Listening ? VoiceStrings.Listening : VoiceStrings.MicHint;

        // The panel stays open while typing, in any non-Idle phase, or when there is a message or
        // a mic-permission request; otherwise it is collapsed and nothing below runs.
        var visible = _typing || s.Phase != VoicePhase.Idle || s.Message != null || s.NeedMicPermission;
        _panel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        if (!visible) return;

        // The whole body is rebuilt on every render, so handlers attached to old buttons are
        // discarded with them.
        _body.Children.Clear();

        // Bocina arriba a la derecha: activarla/silenciarla no debe obligar a ir a buscar otro sitio.
        var speaker = IconButton(s.SpeakerEnabled ? "\uE767" : "\uE74F",
            s.SpeakerEnabled ? VoiceStrings.SpeakerOn : VoiceStrings.SpeakerOff,
            () => _session.SetSpeakerEnabled(!s.SpeakerEnabled));
        var close = IconButton("\uE711", VoiceStrings.Cancel, Close);
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        // Both header buttons dock right in insertion order, so close ends up rightmost, then the
        // speaker, and the title fills the remaining space.
        DockPanel.SetDock(close, Dock.Right);
        DockPanel.SetDock(speaker, Dock.Right);
        header.Children.Add(close);
        header.Children.Add(speaker);
        header.Children.Add(Text(VoiceStrings.Title, "Garvora.Text.Title"));
        _body.Children.Add(header);

        // The Listening and Processing cases, and CommandRecognized with a command, draw their own
        // content and suppress the generic message. CommandRecognized without a command still
        // shows it.
        var showMessage = true;
        switch (s.Phase)
        {
            case VoicePhase.Listening:
                _body.Children.Add(Text(string.IsNullOrWhiteSpace(s.Partial) ? VoiceStrings.Listening : s.Partial, "Garvora.Text.Body"));
                _body.Children.Add(Level(s.Rms));
                showMessage = false;
                break;
            case VoicePhase.Processing:
                var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };
                row.Children.Add(new Spinner { Width = 20, Height = 20, Margin = new Thickness(0, 0, 10, 0) });
                row.Children.Add(Text(VoiceStrings.Processing, "Garvora.Text.Body"));
                _body.Children.Add(row);
                // The partial transcript is shown muted and wrapped in guillemets while the
                // request is processed.
                if (!string.IsNullOrWhiteSpace(s.Partial)) _body.Children.Add(Text("«" + s.Partial + "»", "Garvora.Text.Muted"));
                showMessage = false;
                break;
            case VoicePhase.CommandRecognized:
                if (s.Command is { } cmd)
                {
                    if (!string.IsNullOrWhiteSpace(s.Message)) _body.Children.Add(Text(s.Message!, "Garvora.Text.Body"));
                    ConfirmBlock(cmd);
                    showMessage = false;
                }
                break;
        }

        if (showMessage)
        {
            if (s.Message is { } plainMessage)
                _body.Children.Add(Message(plainMessage, s.IsError));

            if (s.NeedMicPermission)
            {
                var settings = Button(UiStrings.Settings, primary: false, WindowsMicAuthorizer.OpenPrivacySettings);
                settings.HorizontalAlignment = HorizontalAlignment.Left;
                _body.Children.Add(settings);
            }
        }

        // Text input is offered only when the session is idle or has failed, so it cannot compete
        // with listening or a pending confirmation.
        if (s.Phase is VoicePhase.Idle or VoicePhase.Error)
        {
            if (_typing)
            {
                var send = IconButton("\uE724", VoiceStrings.Send, Send);
                var row = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
                DockPanel.SetDock(send, Dock.Right);
                row.Children.Add(send);
                (_draft.Parent as Panel)?.Children.Remove(_draft);
                row.Children.Add(_draft);
                _body.Children.Add(row);
                // Focus is queued on the dispatcher so it runs after the new row is in the tree.
                Dispatcher.BeginInvoke(() => _draft.Focus());
            }
            else
            {
                // Toggling _typing changes no session state, so the panel is re-rendered by hand
                // to swap the link for the textbox.
                var typeLink = Button(VoiceStrings.TypeInstead, primary: false, () =>
                {
                    _typing = true;
                    Render(_session.State);
                });
                typeLink.HorizontalAlignment = HorizontalAlignment.Left;
                typeLink.Margin = new Thickness(0, 10, 0, 0);
                _body.Children.Add(typeLink);
            }
        }
    }

    private void ConfirmBlock(VoiceCommand cmd)
    {
        // Dish candidates take priority over location candidates, and a plain confirm/cancel row
        // appears only when neither list has entries.
        if (cmd.Candidates is { Count: > 0 } candidates)
        {
            _body.Children.Add(Text(VoiceStrings.ChooseDish, "Garvora.Text.Section"));
            foreach (var c in candidates)
            {
                // Example label: ItemName "Pasta" with CategoryName "Mains" gives "Pasta · Mains";
                // a blank category shows just "Pasta".
                var label = string.IsNullOrWhiteSpace(c.CategoryName) ? c.ItemName : $"{c.ItemName} · {c.CategoryName}";
                _body.Children.Add(Choice(label, () => _ = _session.PickCandidateAsync(c.ItemId)));
            }
            _body.Children.Add(Button(VoiceStrings.Cancel, primary: false, () => _ = _session.CancelAsync()));
            return;
        }

        if (cmd.LocationCandidates is { Count: > 0 } locations)
        {
            _body.Children.Add(Text(VoiceStrings.ChooseLocation, "Garvora.Text.Section"));
            foreach (var l in locations)
                _body.Children.Add(Choice(l.LocationName, () => _ = _session.PickLocationAsync(l.LocationId)));
            _body.Children.Add(Button(VoiceStrings.Cancel, primary: false, () => _ = _session.CancelAsync()));
            return;
        }

        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        var confirm = Button(VoiceStrings.Confirm, primary: true, () => _ = _session.ConfirmAsync());
        confirm.Margin = new Thickness(0, 0, 8, 0);
        row.Children.Add(confirm);
        row.Children.Add(Button(VoiceStrings.Cancel, primary: false, () => _ = _session.CancelAsync()));
        _body.Children.Add(row);
        // Focusing Confirm lets Enter or Space accept the command right away; the call is deferred
        // until the button is attached.
        Dispatcher.BeginInvoke(() => confirm.Focus());
    }

    private static TextBlock Text(string text, string style)
    {
        var t = new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 2),
        };
        t.SetResourceReference(FrameworkElement.StyleProperty, style);
        return t;
    }

    private static TextBlock Message(string text, bool error)
    {
        var t = Text(text, "Garvora.Text.Body");
        if (error) t.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.Danger.Brush");
        // A polite live region lets screen readers announce new messages without interrupting.
        AutomationProperties.SetLiveSetting(t, AutomationLiveSetting.Polite);
        return t;
    }

    private static Button Button(string label, bool primary, Action onClick)
    {
        var b = new Button
        {
            Content = label,
            MinHeight = 44,
            Padding = new Thickness(14, 6, 14, 6),
            Margin = new Thickness(0, 4, 0, 0),
        };
        // Non-primary buttons keep the default button style.
        if (primary) b.SetResourceReference(FrameworkElement.StyleProperty, "Garvora.Style.PrimaryButton");
        AutomationProperties.SetName(b, label);
        b.Click += (_, _) => onClick();
        return b;
    }

    private static Button Choice(string label, Action onClick)
    {
        var b = Button(label, primary: false, onClick);
        b.HorizontalAlignment = HorizontalAlignment.Stretch;
        b.HorizontalContentAlignment = HorizontalAlignment.Left;
        return b;
    }

    private static Button IconButton(string glyph, string name, Action onClick)
    {
        var b = new Button
        {
            Content = new GarvoraIcon { Glyph = glyph },
            MinWidth = 40,
            MinHeight = 40,
            ToolTip = name,
        };
        b.SetResourceReference(FrameworkElement.StyleProperty, "Garvora.Style.IconButton");
        AutomationProperties.SetName(b, name);
        b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>Input-level meter: the bar widens with the RMS.</summary>
    private static FrameworkElement Level(float rms)
    {
        var bar = new Border { Height = 6, CornerRadius = new CornerRadius(3), Margin = new Thickness(0, 8, 0, 4) };
        bar.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.Border.Brush");
        var fill = new Border { Height = 6, CornerRadius = new CornerRadius(3), HorizontalAlignment = HorizontalAlignment.Left };
        fill.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.Brand.Brush");
        // 348 is the panel width 380 minus 16 of padding on each side, so a full bar spans the
        // panel. RMS is floored at 0.6 and scaled by 1/10, then clamped: rms 5 gives 174, rms 0
        // gives about 20.9, and 10 or more fills the width.
        fill.Width = 348 * Math.Clamp(Math.Max(rms, 0.6f) / 10f, 0f, 1f);
        var grid = new Grid();
        grid.Children.Add(bar);
        grid.Children.Add(fill);
        return grid;
    }

    private static ControlTemplate RoundTemplate()
    {
        var t = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border));
        // A radius of 28 is half of MicSize, which makes the 56-pixel button a circle.
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(28));
        // Binding to the templated parent keeps the background set by the primary button style.
        border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        // The icon foreground is fixed to white regardless of the style.
        content.SetValue(TextElement.ForegroundProperty, Brushes.White);
        border.AppendChild(content);
        t.VisualTree = border;
        return t;
    }
}
