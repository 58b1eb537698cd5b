/*
 * Base page for the in-shell detail stack. It carries a title, optional actions content, and a
 * reference to its owning PageStack. It also has overridable members that subclasses use to veto
 * going back and to react to being shown or closed.
 */
using System.Windows;
using System.Windows.Controls;
using Garvora.UI.Navigation;

namespace Garvora.UI.Controls;

// A page for the in-shell detail stack (PageStack).
public class StackPage : ContentControl
{
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title), typeof(string), typeof(StackPage), new PropertyMetadata(""));

    public static readonly DependencyProperty ActionsProperty =
        DependencyProperty.Register(nameof(Actions), typeof(object), typeof(StackPage), new PropertyMetadata(null));

    static StackPage()
    {
        FocusableProperty.OverrideMetadata(typeof(StackPage), new FrameworkPropertyMetadata(false));
    }

    public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }

    public object? Actions { get => GetValue(ActionsProperty); set => SetValue(ActionsProperty, value); }

    /// <summary>
    /// The setter is internal, so only code in this assembly assigns the owning stack.
    /// </summary>
    public PageStack? Stack { get; internal set; }

    /// <summary>
    /// Allows going back by default; subclasses override it to refuse.
    /// </summary>
    public virtual bool CanGoBack => true;

    protected internal virtual void OnShown() { }

    protected internal virtual void OnClosed() { }
}
