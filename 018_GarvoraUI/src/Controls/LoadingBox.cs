/*
 * Non-focusable loading indicator whose only property is its text, which the type-keyed style
 * renders.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using Garvora.UI.Strings;

namespace Garvora.UI.Controls;

/// <summary>
/// Inline loading state box — localized, non-focusable text with spinner.
/// </summary>
public class LoadingBox : Control
{
    public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
        nameof(Text), typeof(string), typeof(LoadingBox));

    static LoadingBox()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(LoadingBox),
            new FrameworkPropertyMetadata(typeof(LoadingBox)));
        FocusableProperty.OverrideMetadata(typeof(LoadingBox),
            new FrameworkPropertyMetadata(false));
    }

    public string? Text
    {
        get => (string?)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    /// <summary>
    /// Text defaults to null, so unless an explicit automation name is set, the announced name is
    /// UiStrings.Loading. An empty Text string is announced as empty.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() =>
        new TextLikePeer(this, () => Text ?? UiStrings.Loading);
}
