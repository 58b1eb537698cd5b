/*
 * Inline error block carrying a message and an optional retry command as null-default dependency
 * properties. The style keyed by this type renders them, and automation sees the element as text
 * rather than as a focus stop.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using Garvora.UI.Strings;

namespace Garvora.UI.Controls;

/// <summary>
/// Inline error + retry block — localized error text + optional retry command.
/// </summary>
public class ErrorBox : Control
{
    public static readonly DependencyProperty MessageProperty = DependencyProperty.Register(
        nameof(Message), typeof(string), typeof(ErrorBox));

    public static readonly DependencyProperty RetryCommandProperty = DependencyProperty.Register(
        nameof(RetryCommand), typeof(ICommand), typeof(ErrorBox));

    static ErrorBox()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(ErrorBox),
            new FrameworkPropertyMetadata(typeof(ErrorBox)));
        FocusableProperty.OverrideMetadata(typeof(ErrorBox),
            new FrameworkPropertyMetadata(false));
    }

    public string? Message
    {
        get => (string?)GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }

    public ICommand? RetryCommand
    {
        get => (ICommand?)GetValue(RetryCommandProperty);
        set => SetValue(RetryCommandProperty, value);
    }

    /// <summary>
    /// Falls back to UiStrings.LoadFailed only when Message is null and no explicit automation name
    /// is set. An empty Message yields an empty name.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() =>
        new TextLikePeer(this, () => Message ?? UiStrings.LoadFailed);
}
