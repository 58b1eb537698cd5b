/*
 * Button drawn by its own default template that shows a title and a description. Changes to Title
 * and Description are copied into the automation name and help text, and a standard button peer
 * exposes the card to UI Automation. Highlighted is only a stored flag for the template to read.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace Garvora.UI.Controls;

// A mode action rendered as a card carrying the mode's title and description.
public class ModeCard : Button
{
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title), typeof(string), typeof(ModeCard), new PropertyMetadata(""));

    public static readonly DependencyProperty DescriptionProperty = DependencyProperty.Register(
        nameof(Description), typeof(string), typeof(ModeCard), new PropertyMetadata(""));

    public static readonly DependencyProperty HighlightedProperty = DependencyProperty.Register(
        nameof(Highlighted), typeof(bool), typeof(ModeCard), new PropertyMetadata(false));

    static ModeCard() =>
        DefaultStyleKeyProperty.OverrideMetadata(typeof(ModeCard), new FrameworkPropertyMetadata(typeof(ModeCard)));

    public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public string Description { get => (string)GetValue(DescriptionProperty); set => SetValue(DescriptionProperty, value); }
    public bool Highlighted { get => (bool)GetValue(HighlightedProperty); set => SetValue(HighlightedProperty, value); }

    /// <summary>
    /// A plain ButtonAutomationPeer, so UIA clients see the card as an invokable button.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() => new ButtonAutomationPeer(this);

    /// <summary>
    /// Runs only on changes, so a Title or Description that stays at its "" default never sets a
    /// name or help text.
    /// </summary>
    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.Property == TitleProperty)
            AutomationProperties.SetName(this, Title);
        if (e.Property == DescriptionProperty)
            AutomationProperties.SetHelpText(this, Description);
    }
}
