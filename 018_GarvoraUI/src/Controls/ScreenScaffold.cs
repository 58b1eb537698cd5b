using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Garvora.UI.Controls;

/// <summary>
/// A screen's shared frame: a header bar (Back, title, actions) above the screen's content, and the
/// screen's own <see cref="DialogHost"/> and <see cref="ToastHost"/> over it, which
/// <see cref="GarvoraDialogs"/> and <see cref="GarvoraToasts"/> find from any element inside.
/// </summary>
public class ScreenScaffold : ContentControl
{
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title), typeof(string), typeof(ScreenScaffold), new PropertyMetadata(""));

    /// <summary>Topbar content at the header's far end (buttons, a row of them).</summary>
    public static readonly DependencyProperty ActionsProperty = DependencyProperty.Register(
        nameof(Actions), typeof(object), typeof(ScreenScaffold), new PropertyMetadata(null));

    /// <summary>What Back does; the Back button shows only when it is set.</summary>
    public static readonly DependencyProperty BackCommandProperty = DependencyProperty.Register(
        nameof(BackCommand), typeof(ICommand), typeof(ScreenScaffold), new PropertyMetadata(null));

    /// <summary>False hides the header bar and leaves the content with the whole frame.</summary>
    public static readonly DependencyProperty ShowHeaderProperty = DependencyProperty.Register(
        nameof(ShowHeader), typeof(bool), typeof(ScreenScaffold), new PropertyMetadata(true));

    static ScreenScaffold()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(ScreenScaffold),
            new FrameworkPropertyMetadata(typeof(ScreenScaffold)));
        FocusableProperty.OverrideMetadata(typeof(ScreenScaffold), new FrameworkPropertyMetadata(false));
    }

    public ScreenScaffold() => SetResourceReference(BackgroundProperty, "Garvora.Brand.Bg.Brush");

    public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public object? Actions { get => GetValue(ActionsProperty); set => SetValue(ActionsProperty, value); }
    public ICommand? BackCommand { get => (ICommand?)GetValue(BackCommandProperty); set => SetValue(BackCommandProperty, value); }
    public bool ShowHeader { get => (bool)GetValue(ShowHeaderProperty); set => SetValue(ShowHeaderProperty, value); }

    /// <summary>This screen's modal dialog layer (placed over the content by the template).</summary>
    public DialogHost Dialogs { get; } = new();

    /// <summary>This screen's toast layer (placed over the content by the template).</summary>
    public ToastHost Toasts { get; } = new();

    /// <summary>The nearest scaffold holding <paramref name="element"/> (the element itself included), or null.</summary>
    public static ScreenScaffold? Of(DependencyObject element)
    {
        for (DependencyObject? d = element; d is not null; d = ParentOf(d))
            if (d is ScreenScaffold scaffold)
                return scaffold;
        return null;
    }

    /// <summary>
    /// The first <typeparamref name="T"/> below <paramref name="root"/>, depth first: through the visual
    /// tree, and through the logical tree where an element has no visual children yet (not laid out).
    /// </summary>
    public static T? FindChild<T>(DependencyObject root) where T : DependencyObject
    {
        var visual = root is Visual or Visual3D ? VisualTreeHelper.GetChildrenCount(root) : 0;
        IEnumerable<DependencyObject> children = visual > 0
            ? Enumerable.Range(0, visual).Select(i => VisualTreeHelper.GetChild(root, i))
            : LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>();
        foreach (var child in children)
        {
            if (child is T found)
                return found;
            if (FindChild<T>(child) is { } deeper)
                return deeper;
        }
        return null;
    }

    /// <summary>Visual parent first, logical parent where there is none (content elements, popups).</summary>
    private static DependencyObject? ParentOf(DependencyObject d) =>
        (d is Visual or Visual3D ? VisualTreeHelper.GetParent(d) : null) ?? LogicalTreeHelper.GetParent(d);
}
