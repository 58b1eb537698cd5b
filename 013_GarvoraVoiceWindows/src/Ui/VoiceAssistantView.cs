/*
 * Overlays a voice assistant on a host element. The host content fills a Grid, a round mic button
 * sits in a bottom corner, and a result panel opens above that button. While the view is loaded it
 * listens to the VoiceSession's StateChanged event and rebuilds the panel body from each
 * VoiceUiState on the UI thread. User actions (mic taps, typed text, confirm and cancel, candidate
 * picks, form replies, Esc) go to session methods, and their outcome comes back through that same
 * event. Local flags for typing mode, mic availability and host docking combine with the session
 * state to decide what is shown.
 */
using System;
using System.Windows;
using Garvora.UI.Controls;
using Garvora.UI.Strings;
using Garvora.UiPersonalization;
using Garvora.UiPersonalization.Wpf;
using Garvora.UI.Localization;
using Garvora.Voice.Windows.Speech;
using Garvora.Voice.Windows.Strings;
using System.Windows.Automation;using System.Windows.Controls;using System.Windows.Data;using System.Windows.Documents;using System.Windows.Input;using System.Windows.Media;

namespace Garvora.Voice.Windows.Ui;

/// <summary>
/// Burbuja del asistente de voz superpuesta a un host (scaffold POS): mic redondo
/// docked abajo (Grid margin → sobre la barra inferior) + panel de resultado que
/// sube desde él. Reactivo a <see cref="VoiceSession"/>. Pertenece al APP
/// WPF (permiso mic = el del host).
/// </summary>
public sealed class VoiceAssistantView : Grid
{
    /// <summary>
    /// Diameter of the round mic. RoundTemplate uses a corner radius of half this value (28), which
    /// is what makes the button a circle.
    /// </summary>
    private const double MicSize = 56;

    private readonly VoiceSession _session;
    private readonly Button _mic;
    private readonly Border _panel;
    private readonly StackPanel _body;
    private readonly TextBox _draft;
    /// <summary>
    /// True while the user has chosen to type instead of speak. It is set by the "type instead"
    /// button, and cleared by a mic tap from Idle and by Close.
    /// </summary>
    private bool _typing;
    /// <summary>
    /// The form view shown for the current input request. It is kept between renders so the user's
    /// entries survive while the request id stays the same, and it is reset to null whenever a
    /// render has no form to show.
    /// </summary>
    private InputRequestFormView? _form;
    /// <summary>
    /// Set by MicVisible. ApplyMic combines it with _micDocked, and TapMic ignores external taps
    /// while it is false.
    /// </summary>
    private bool _micAvailable = true;
    private bool _micDocked;
    private readonly Action<AnswerLinkItem>? _openLink;

    /// <param name="openLink">Opens an in-app link of an answer; without it an answer's links stay plain text.</param>
    public VoiceAssistantView(VoiceSession session, UIElement content,
        Thickness? micMargin = null, HorizontalAlignment side = HorizontalAlignment.Right, Action<AnswerLinkItem>? openLink = null)
    {
        _session = session;
        _openLink = openLink;
        // The host content is added first. Later Grid children draw on top of it, so the mic and
        // the panel overlay the host.
        Children.Add(content);

        // Without an explicit margin, the mic sits 20 px in from the chosen side and 20 px up from
        // the bottom.
        var margin = micMargin ?? (side == HorizontalAlignment.Left
            ? new Thickness(20, 0, 0, 20)
            : new Thickness(0, 0, 20, 20));

        // El MIC se dockea abajo del layout con los márgenes del llamador; el panel
        // aparece arriba de él.
        _mic = new Button
        {
            Width = MicSize,
            Height = MicSize,
            Margin = margin,
            HorizontalAlignment = side,
            VerticalAlignment = VerticalAlignment.Bottom,
            ToolTip = VoiceStrings.MicHint,
        };
        _mic.SetResourceReference(StyleProperty, "Garvora.Style.PrimaryButton");
        _mic.Template = RoundTemplate();
        _mic.Click += (_, _) => OnMicTap();
        AutomationProperties.SetName(_mic, VoiceStrings.Title);
        Children.Add(_mic);

        _body = new StackPanel();
        // The bottom margin lifts the panel above the mic. With the default margin this is 20 + 56
        // + 12 = 88, which leaves a 12 px gap over the mic's top edge. The side margins mirror the
        // mic so both stay aligned.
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

        _draft = new TextBox { MinHeight = 40, VerticalContentAlignment = VerticalAlignment.Center };
        _draft.MaxLength = 400;
        // Enter submits the draft through Send. Marking the key handled stops it from going any
        // further.
        _draft.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) { e.Handled = true; Send(); }
        };
        AutomationProperties.SetName(_draft, VoiceStrings.TypeInstead);

        // Esc con el panel abierto cierra la conversación cancelando lo pendiente
        // (no hace falta ir a la X). Handled evita que el Esc llegue también al host.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape && _panel.Visibility == Visibility.Visible)
            { e.Handled = true; Close(); }
        };

        // The view subscribes only while it is in the visual tree and renders the current state at
        // once, so it does not wait for the next change. Unloaded removes the handler, so a
        // detached view no longer receives session events.
        Loaded += (_, _) => { _session.StateChanged += OnState; Render(_session.State); };
        Unloaded += (_, _) => _session.StateChanged -= OnState;
    }

    /// <summary>Ocultar/mostrar solo el MIC; al ocultarlo se cancela lo pendiente.</summary>
    public bool MicVisible
    {
        get => _micAvailable;
        set
        {
            _micAvailable = value;
            ApplyMic();
            // Hiding the mic also cancels the session's pending work. The call is not awaited.
            if (!value) _session.CancelAsync();
        }
    }

    /// <summary>
    /// Emancipar el MIC a un control propio del host.
    /// Mientras <c>true</c> el MIC de la burbuja se oculta.
    /// </summary>
    public bool MicDocked
    {
        get => _micDocked;
        set { _micDocked = value; ApplyMic(); }
    }

    /// <summary>Tap del MIC desde fuera (p.ej. un control del host). Mismo camino
    /// que el tap interno: arranca/detiene la escucha.</summary>
    public void TapMic()
    {
        // External taps are ignored while MicVisible is false. MicDocked does not block them, so a
        // host control can still drive the session while the bubble's own mic is hidden.
        if (_micAvailable) OnMicTap();
    }

    private void ApplyMic()
    {
        // El MIC propio vive solo mientras la disponibilidad lo permita y el host
        // no lo haya emancipado.
        _mic.Visibility = _micAvailable && !_micDocked ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnState(VoiceUiState s)
    {
        // When the event arrives off the UI thread, the queued render reads _session.State at the
        // moment it runs rather than the captured s. Several quick changes therefore end in the
        // latest state.
        if (Dispatcher.CheckAccess()) Render(s);
        else Dispatcher.BeginInvoke(() => Render(_session.State));
    }

    private void OnMicTap()
    {
        // A single tap either stops listening, cancels a pending confirmation, or starts listening
        // from Idle, which also leaves typing mode. Any other phase ignores the tap.
        switch (_session.State.Phase)
        {
            case VoicePhase.Listening:
                _session.StopListeningAsync();
                break;
            case VoicePhase.Confirming:
                _session.CancelAsync();
                break;
            case VoicePhase.Idle:
                _typing = false;
                _session.StartListeningAsync();
                break;
        }
    }

    private void Close()
    {
        // Leaves typing mode, cancels any pending work, then dismisses, in that order. The panel
        // hides on the next render once nothing keeps it visible.
        _typing = false;
        _session.CancelAsync();
        _session.Dismiss();
    }

    private void Send()
    {
        // Blank or whitespace-only input is dropped. The box is cleared before the text is
        // submitted.
        var t = _draft.Text.Trim();
        if (t.Length == 0) return;
        _draft.Text = "";
        _session.SubmitTextAsync(t);
    }

    // --- render ---

    private void Render(VoiceUiState s)
    {
        _mic.Content = new GarvoraIcon { Glyph = s.Phase == VoicePhase.Listening ? "\uE71A" : "\uE720", FontSize = 22 };
        var micName = s.Phase == VoicePhase.Listening ? VoiceStrings.Listening : VoiceStrings.Title;
        AutomationProperties.SetName(_mic, micName);
        _mic.ToolTip = s.Phase == VoicePhase.Listening ? VoiceStrings.Listening : VoiceStrings.MicHint;

        // The panel stays open while typing, outside Idle, while any message is present, or when
        // microphone permission is needed. Otherwise it collapses and nothing below is rebuilt.
        var visible = _typing
            || s.Phase != VoicePhase.Idle
            || s.Message != null
            || s.NeedMicPermission;
        _panel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        if (!visible) return;

        // The body is rebuilt from scratch on every render. Only _draft and the cached _form
        // instance are reused across renders.
        _body.Children.Clear();

        // The toggle flips the SpeakerEnabled value captured in this render. It stays correct
        // because every state change renders a new button.
        var speaker = IconButton(
            s.SpeakerEnabled ? "\uE767" : "\uE74F",
            s.SpeakerEnabled ? VoiceStrings.SpeakerOn : VoiceStrings.SpeakerOff,
            () => _session.SetSpeakerEnabled(!s.SpeakerEnabled));
        var close = IconButton("\uE711", VoiceStrings.Cancel, Close);
        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        // The close button is added first so it ends up rightmost, with the speaker button to its
        // left. The title, added last, fills the remaining width.
        DockPanel.SetDock(close, Dock.Right);
        DockPanel.SetDock(speaker, Dock.Right);
        head.Children.Add(close);
        head.Children.Add(speaker);
        head.Children.Add(Text(VoiceStrings.Title, "Garvora.Text.Title"));
        _body.Children.Add(head);

        // Formulario de campos faltantes: reusa InputRequestFormView.
        // Mientras escucha, el panel se concentra en el transcript.
        if (s.InputForm is { } imported && s.Phase != VoicePhase.Listening)
        {
            if (s.Phase != VoicePhase.Processing && !string.IsNullOrWhiteSpace(s.Message))
                _body.Children.Add(Message(s.Message!, s.IsError));
            _body.Children.Add(FormView(imported));
            return;
        }
        // With no form to show, the cached view is dropped, so a later form with the same request
        // id is rebuilt.
        _form = null;

        switch (s.Phase)
        {
            case VoicePhase.Listening:
                // The live partial transcript is shown, or the listening text until words arrive,
                // followed by a level bar driven by Rms.
                _body.Children.Add(Text(string.IsNullOrWhiteSpace(s.Partial) ? VoiceStrings.Listening : s.Partial, "Garvora.Text.Body"));
                _body.Children.Add(Level(s.Rms));
                break;
            case VoicePhase.Processing:
                var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };
                row.Children.Add(new Spinner { Width = 20, Height = 20, Margin = new Thickness(0, 0, 10, 0) });
                row.Children.Add(Text(VoiceStrings.Processing, "Garvora.Text.Body"));
                _body.Children.Add(row);
                if (!string.IsNullOrWhiteSpace(s.Partial))
                    _body.Children.Add(Text("«" + s.Partial + "»", "Garvora.Text.Muted"));
                break;
            // Confirming without a Command falls through to the default case and shows only the
            // message, if there is one.
            case VoicePhase.Confirming when s.Command is { } cmd:
                if (!string.IsNullOrWhiteSpace(s.Message)) _body.Children.Add(Text(s.Message!, "Garvora.Text.Body"));
                ConfirmBlock(cmd);
                break;
            default:
                if (s.Message is { } m) AnswerWithLinks(m, s.IsError);
                if (s.NeedMicPermission)
                {
                    // The settings button only appears when the session reports that microphone
                    // permission is needed.
                    var settings = Button(UiStrings.Settings, primary: false, Garvora.Voice.Windows.Speech.WindowsMicAuthorizer.OpenPrivacySettings);
                    settings.HorizontalAlignment = HorizontalAlignment.Left;
                    _body.Children.Add(settings);
                }
                break;
        }

        // Only Idle offers text entry: either the draft row with its send button, or a button that
        // switches into typing mode and re-renders at once.
        if (s.Phase is VoicePhase.Idle)
        {
            if (_typing)
            {
                var send = IconButton("\uE724", VoiceStrings.Send, Send);
                var draftRow = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
                DockPanel.SetDock(send, Dock.Right);
                draftRow.Children.Add(send);
                (_draft.Parent as Panel)?.Children.Remove(_draft);
                draftRow.Children.Add(_draft);
                _body.Children.Add(draftRow);
                // Focus is deferred through the dispatcher so it happens after the rebuilt row has
                // been attached.
                Dispatcher.BeginInvoke(() => _draft.Focus());
            }
            else
            {
                var type = Button(VoiceStrings.TypeInstead, primary: false, () => { _typing = true; Render(_session.State); });
                type.HorizontalAlignment = HorizontalAlignment.Left;
                type.Margin = new Thickness(0, 10, 0, 0);
                _body.Children.Add(type);
            }
        }
    }

    /// <summary>The answer's text, its in-app link markers shown by their labels and each link as a button that opens
    /// it (<see cref="AssistantLinks"/>).</summary>
    private void AnswerWithLinks(string message, bool error)
    {
        // Links are collected only when an opener was supplied. Otherwise the message is shown
        // unchanged with no link buttons.
        var links = _openLink is null ? [] : AssistantLinks.CollectLinks(message, null, null);
        _body.Children.Add(Message(links.Count > 0 ? AssistantLinks.StripMarkdownLinks(message) : message, error));
        for (var i = 0; i < links.Count; i++)
        {
            var link = links[i];
            var button = Choice(link.Label, () => _openLink!(link));
            // Each link button gets an automation id made of the prefix plus its index, for
            // example prefix + 0 for the first link.
            AutomationProperties.SetAutomationId(button, AssistantUiIds.AnswerLinkPrefix + i);
            _body.Children.Add(button);
        }
    }

    /// <summary>Confirmación previa a ejecutar: candidatos de plato, de ubicación,
    /// o Confirmar/Cancelar.</summary>
    private void ConfirmBlock(VoiceCommand cmd)
    {
        // Varios platos parecidos → elegir candidato; varias ubicaciones → elegir
        // ubicación.
        if (cmd.Candidates is { Count: > 0 } candidates)
        {
            _body.Children.Add(Text(VoiceStrings.ChooseDish, "Garvora.Text.Section"));
            foreach (var c in candidates)
            {
                // The category is appended only when present, giving a label of the form item name
                // · category name.
                var label = string.IsNullOrWhiteSpace(c.CategoryName)
                    ? c.ItemName
                    : c.ItemName + " · " + c.CategoryName;
                _body.Children.Add(Choice(label, () => _session.PickCandidateAsync(c.ItemId)));
            }
            _body.Children.Add(Button(VoiceStrings.Cancel, primary: false, () => _session.CancelAsync()));
            return;
        }
        if (cmd.LocationCandidates is { Count: > 0 } locations)
        {
            _body.Children.Add(Text(VoiceStrings.ChooseLocation, "Garvora.Text.Section"));
            foreach (var l in locations)
                _body.Children.Add(Choice(l.LocationName, () => _session.PickLocationAsync(l.LocationId)));
            _body.Children.Add(Button(VoiceStrings.Cancel, primary: false, () => _session.CancelAsync()));
            return;
        }
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        var confirm = Button(VoiceStrings.Confirm, primary: true, () => _session.ConfirmAsync());
        confirm.Margin = new Thickness(0, 0, 8, 0);
        row.Children.Add(confirm);
        row.Children.Add(Button(VoiceStrings.Cancel, primary: false, () => _session.CancelAsync()));
        _body.Children.Add(row);
        // Keyboard focus is placed on Confirm once the row has been attached.
        Dispatcher.BeginInvoke(() => confirm.Focus());
    }

    private InputRequestFormView FormView(InputForm form)
    {
        // The existing view is returned when the request id matches, so a re-render keeps the
        // user's half-filled fields. A different request id builds a fresh view with strings for
        // the current language.
        if (_form is { } existing && existing.Flow.Form.RequestId == form.RequestId) return existing;
        var strings = PersonalizationStrings.ForLanguage(GarvoraLanguage.Current).Form;
        return _form = new InputRequestFormView(
            strings,
            new InputFormFlow(form),
            f => FieldLabel(f),
            OnFormSubmit,
            () => _session.CancelInputFormAsync(),
            target => _session.OpenManualAsync(target));
    }

    /// <summary>
    /// Any exception is caught and shown as a network failure so nothing escapes this async void
    /// handler. A Rejected result without Again leaves the form unchanged.
    /// </summary>
    private async void OnFormSubmit(InputReply reply)
    {
        // The form is captured before the await so the result goes to the form that sent the
        // reply, even if a render replaces _form in the meantime.
        var form = _form;
        try
        {
            var result = await _session.SubmitInputReplyAsync(reply);
            switch (result.Kind)
            {
                case InputSubmitKind.Accepted:
                    form?.Accepted();
                    break;
                case InputSubmitKind.Rejected:
                    if (result.Again is not null) form?.Rejected(result.Again);
                    break;
                case InputSubmitKind.NetworkFailed:
                    form?.NetworkFailed();
                    break;
            }
        }
        catch (Exception)
        {
            form?.NetworkFailed();
        }
    }

    private static string FieldLabel(InputField f)
    {
        // The label key is used when InputForms.FieldKey returns one, and the field name
        // otherwise. Underscores and hyphens become spaces, for example "customer_name" becomes
        // "Customer name".
        var raw = (InputForms.FieldKey(f.LabelRef) ?? f.Name).Replace('_', ' ').Replace('-', ' ').Trim();
        // If nothing is left after trimming, the raw field name is returned. Otherwise only the
        // first character is upper-cased.
        return raw.Length == 0 ? f.Name : char.ToUpperInvariant(raw[0]) + raw[1..];
    }

    // --- helpers de UI ---

    private static TextBlock Text(string text, string style)
    {
        var tb = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2) };
        tb.SetResourceReference(StyleProperty, style);
        return tb;
    }

    private static TextBlock Message(string text, bool error)
    {
        var tb = Text(text, "Garvora.Text.Body");
        // Error messages use the danger brush. Other messages keep the body style's colour.
        if (error) tb.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.Danger.Brush");
        AutomationProperties.SetLiveSetting(tb, AutomationLiveSetting.Polite); // lector de pantalla anuncia el cambio
        return tb;
    }

    private static Button Button(string label, bool primary, Action onClick)
    {
        // A MinHeight of 44 gives every text button the same tall hit area. Only primary buttons
        // get the brand style, and the rest use the default button style.
        var b = new Button { Content = label, MinHeight = 44, Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(0, 4, 0, 0) };
        if (primary) b.SetResourceReference(StyleProperty, "Garvora.Style.PrimaryButton");
        AutomationProperties.SetName(b, label);
        b.Click += (_, _) => onClick();
        return b;
    }

    private static Button Choice(string label, Action onClick)
    {
        var b = Button(label, primary: false, onClick);
        // Choice buttons span the panel width with left-aligned labels, so they read as a list of
        // options.
        b.HorizontalAlignment = HorizontalAlignment.Stretch;
        b.HorizontalContentAlignment = HorizontalAlignment.Left;
        return b;
    }

    private static Button IconButton(string glyph, string name, Action onClick)
    {
        // The glyph alone carries no text, so the tooltip and the automation name both use the
        // same label.
        var b = new Button { Content = new GarvoraIcon { Glyph = glyph }, MinWidth = 40, MinHeight = 40, ToolTip = name };
        b.SetResourceReference(StyleProperty, "Garvora.Style.IconButton");
        AutomationProperties.SetName(b, name);
        b.Click += (_, _) => onClick();
        return b;
    }

    private static FrameworkElement Level(float rms)
    {
        var track = new Border { Height = 6, CornerRadius = new CornerRadius(3), Margin = new Thickness(0, 8, 0, 4) };
        track.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.Border.Brush");
        var fill = new Border { Height = 6, CornerRadius = new CornerRadius(3), HorizontalAlignment = HorizontalAlignment.Left };
        fill.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.Brand.Brush");
        // The value 348 equals the panel's 380 width minus its 16 px padding on each side. RMS is
        // floored at 0.6 and divided by 10, then clamped. For example, an RMS of 0 gives 0.06 ×
        // 348 ≈ 21 px, 5 gives 174 px, and 12 clamps to the full 348 px.
        fill.Width = 348 * Math.Clamp(Math.Max(rms, 0.6f) / 10f, 0f, 1f); // normaliza el RMS a rango visual
        var g = new Grid();
        g.Children.Add(track);
        g.Children.Add(fill);
        return g;
    }

    private static ControlTemplate RoundTemplate()
    {
        var t = new ControlTemplate(typeof(Button));
        var borderFactory = new FrameworkElementFactory(typeof(Border));
        borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(28));
        // The border takes its background from the button's Background, so the style assigned to
        // the mic still colours the circle.
        borderFactory.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        // The content is centred in the circle and drawn in white on any background.
        presenter.SetValue(TextElement.ForegroundProperty, System.Windows.Media.Brushes.White);
        borderFactory.AppendChild(presenter);
        t.VisualTree = borderFactory;
        return t;
    }
}
