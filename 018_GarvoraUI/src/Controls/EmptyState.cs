/*
 * Holds the parts of an empty-state display as six dependency properties registered with no
 * defaults or change callbacks, so each reads null until set and the style keyed by this type
 * displays them. The static constructor points style lookup at this type and turns off focus.
 * Accessibility goes through a text-typed automation peer instead of a focus stop.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using Garvora.UI.Strings;

namespace Garvora.UI.Controls;

/// <summary>
/// Empty state element — concept ("what would be here?") + glyph + title +
/// user-facing wording + optional CTA.
/// </summary>
public class EmptyState : Control
{
    public static readonly DependencyProperty ConceptProperty = DependencyProperty.Register(
        nameof(Concept), typeof(string), typeof(EmptyState));

    public static readonly DependencyProperty GlyphProperty = DependencyProperty.Register(
        nameof(Glyph), typeof(string), typeof(EmptyState));

    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title), typeof(string), typeof(EmptyState));

    public static readonly DependencyProperty MessageProperty = DependencyProperty.Register(
        nameof(Message), typeof(string), typeof(EmptyState));

    public static readonly DependencyProperty ActionTextProperty = DependencyProperty.Register(
        nameof(ActionText), typeof(string), typeof(EmptyState));

    public static readonly DependencyProperty ActionCommandProperty = DependencyProperty.Register(
        nameof(ActionCommand), typeof(ICommand), typeof(EmptyState));

    static EmptyState()
    {
        // Makes WPF look up a style keyed by this type. Without it, the base Control key would be
        // used and this control's own template would not be found.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(EmptyState),
            new FrameworkPropertyMetadata(typeof(EmptyState)));
        // Keyboard focus skips the block itself. Assistive tech reaches it through its automation
        // peer instead.
        FocusableProperty.OverrideMetadata(typeof(EmptyState),
            new FrameworkPropertyMetadata(false));
    }

    public string? Concept
    {
        get => (string?)GetValue(ConceptProperty);
        set => SetValue(ConceptProperty, value);
    }

    public string? Glyph
    {
        get => (string?)GetValue(GlyphProperty);
        set => SetValue(GlyphProperty, value);
    }

    public string? Title
    {
        get => (string?)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string? Message
    {
        get => (string?)GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }

    public string? ActionText
    {
        get => (string?)GetValue(ActionTextProperty);
        set => SetValue(ActionTextProperty, value);
    }

    public ICommand? ActionCommand
    {
        get => (ICommand?)GetValue(ActionCommandProperty);
        set => SetValue(ActionCommandProperty, value);
    }

    /// <summary>
    /// The name is computed on each request. An explicit AutomationProperties.Name wins, then
    /// Title, then UiStrings.NothingFound. For example, with Title null and no explicit name, the
    /// peer reports NothingFound. An empty Title is not null, so it passes through and the peer
    /// returns an empty name.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() =>
        new TextLikePeer(this, () => Title ?? UiStrings.NothingFound);
}
