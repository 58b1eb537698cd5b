using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Garvora.UI.Controls;

/// <summary>
/// Non-blocking status notification — drop-in control within a surface; timed
/// auto-hide; optional action and close via keyboard (buttons).
/// </summary>
[TemplatePart(Name = Part_Action, Type = typeof(Button))]
public class ToastHost : Control
{
    private const string Part_Action = "PART_Action";

    public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
        nameof(Text), typeof(string), typeof(ToastHost), new PropertyMetadata(""));

    public static readonly DependencyProperty ActionTextProperty = DependencyProperty.Register(
        nameof(ActionText), typeof(string), typeof(ToastHost));

    private static readonly DependencyPropertyKey IsShownKey = DependencyProperty.RegisterReadOnly(
        nameof(IsShown), typeof(bool), typeof(ToastHost), new PropertyMetadata(false));
    public static readonly DependencyProperty IsShownProperty = IsShownKey.DependencyProperty;

    static ToastHost()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(ToastHost),
            new FrameworkPropertyMetadata(typeof(ToastHost)));
        FocusableProperty.OverrideMetadata(typeof(ToastHost),
            new FrameworkPropertyMetadata(false));
    }

    private readonly DispatcherTimer _timer = new();
    private Action? _action;

    public ToastHost()
    {
        _timer.Tick += (_, _) => Hide();
        AutomationProperties.SetLiveSetting(this, AutomationLiveSetting.Polite);
        // Fixed id, so automation checks can find the toast on any screen.
        AutomationProperties.SetAutomationId(this, "toast");
    }

    public string Text
    {
        get => (string)GetValue(TextProperty);
        private set => SetValue(TextProperty, value);
    }

    public string? ActionText
    {
        get => (string?)GetValue(ActionTextProperty);
        private set => SetValue(ActionTextProperty, value);
    }

    public bool IsShown => (bool)GetValue(IsShownProperty);

    /// <summary>Non-blocking status notification; timed auto-hide, optional action button.</summary>
    public void Show(string text, string? actionText = null, Action? action = null, TimeSpan? duration = null)
    {
        Text = text;
        // Without an actionable handler, the action is not exposed to either
        // keyboard or automation.
        ActionText = action is null ? null : actionText;
        _action = action;
        SetValue(IsShownKey, true);
        AutomationProperties.SetName(this, text);
        // Stopping first restarts the countdown, so a new toast gets its full time instead of the
        // rest of the old one.
        _timer.Stop();
        // Default time: 4 seconds, or 8 when there is an action, leaving time to reach the button.
        _timer.Interval = duration ?? TimeSpan.FromSeconds(action is null ? 4 : 8);
        _timer.Start();
        // Raised after text and name are set, so the announcement reads the new wording.
        AutomationPeerFor(this)?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }

    /// <summary>Hides the toast immediately.</summary>
    public void Hide()
    {
        _timer.Stop();
        SetValue(IsShownKey, false);
        // Dropping the action means a late click after hiding runs nothing.
        _action = null;
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        if (GetTemplateChild(Part_Action) is Button actionButton)
        {
            // Stable automation id for the action button
            AutomationProperties.SetAutomationId(actionButton, "toast-action");
            actionButton.Click += (_, _) =>
            {
                // Copied before Hide clears the field; the toast is gone before the action runs,
                // so the action may show a new toast.
                var action = _action;
                Hide();
                action?.Invoke();
            };
        }
    }

    /// <summary>
    /// Falls back to creating a peer, so the live-region event can still be raised when none exists
    /// yet.
    /// </summary>
    private static AutomationPeer? AutomationPeerFor(UIElement e)
        => UIElementAutomationPeer.FromElement(e) ?? UIElementAutomationPeer.CreatePeerForElement(e);

    /// <summary>
    /// The ToastHost of the element's screen
    /// (<see cref="ScreenScaffold.Toasts"/>); null when there is none —
    /// callers must skip gracefully then.
    /// </summary>
    public static ToastHost? For(DependencyObject element) =>
        ScreenScaffold.Of(element)?.Toasts;
}
