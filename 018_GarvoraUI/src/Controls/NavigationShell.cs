/*
 * Two-region frame whose template supplies a ListBox named PART_Nav. Placement is read-only and is
 * recomputed by NavLayout.For from the width and Mode on each resize and each Mode change.
 * SelectedItem binds two-way and raises SelectionChanged with the old and new item. Outside Bottom
 * mode, the item container style binds each NavItem's TestId and Label into automation properties.
 * HandleKey implements the Ctrl shortcuts; preview key down calls it, and it is public so other
 * handlers can call it too.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Garvora.UI.Navigation;

namespace Garvora.UI.Controls;

// Two-region application frame: a NavItem list in PART_Nav, Content fills
// the page host beside it. Placement follows the width and the nav Mode.
[TemplatePart(Name = "PART_Nav", Type = typeof(ListBox))]
public class NavigationShell : ContentControl
{
    public static readonly DependencyProperty ItemsProperty = DependencyProperty.Register(
        nameof(Items), typeof(ObservableCollection<NavItem>), typeof(NavigationShell), new PropertyMetadata(null));

    /// <summary>
    /// Two-way by default, so a bound source also picks up selections made through shortcuts or
    /// Select.
    /// </summary>
    public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register(
        nameof(SelectedItem), typeof(NavItem), typeof(NavigationShell),
        new FrameworkPropertyMetadata(null,
            FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            (d, e) => ((NavigationShell)d).OnSelected(e)));

    /// <summary>
    /// Holds the Left default until the first SizeChanged or Mode change computes it.
    /// </summary>
    private static readonly DependencyPropertyKey PlacementKey = DependencyProperty.RegisterReadOnly(
        nameof(Placement), typeof(NavPlacement), typeof(NavigationShell), new PropertyMetadata(NavPlacement.Left));
    public static readonly DependencyProperty PlacementProperty = PlacementKey.DependencyProperty;

    public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register(
        nameof(Header), typeof(object), typeof(NavigationShell), new PropertyMetadata(null));
    public static readonly DependencyProperty FooterProperty = DependencyProperty.Register(
        nameof(Footer), typeof(object), typeof(NavigationShell), new PropertyMetadata(null));

    public static readonly DependencyProperty ModeProperty = DependencyProperty.Register(
        nameof(Mode), typeof(NavMode), typeof(NavigationShell),
        new PropertyMetadata(NavMode.Adaptive, (d, _) => ((NavigationShell)d).OnModeChanged()));

    // Bottom-tab nav visibility. Bindable; consulted in Bottom mode only.
    public static readonly DependencyProperty IsNavVisibleProperty = DependencyProperty.Register(
        nameof(IsNavVisible), typeof(bool), typeof(NavigationShell), new PropertyMetadata(true));

    /// <summary>
    /// Null until the template is applied, so ApplyItemStyle does nothing before then.
    /// </summary>
    private ListBox? _list;

    static NavigationShell()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(NavigationShell),
            new FrameworkPropertyMetadata(typeof(NavigationShell)));
        FocusableProperty.OverrideMetadata(typeof(NavigationShell), new FrameworkPropertyMetadata(false));
    }

    public NavigationShell()
    {
        // Assigned per instance; a collection given as the metadata default would be one instance
        // shared by every shell.
        Items = new ObservableCollection<NavItem>();
        SizeChanged += (_, e) => SetValue(PlacementKey, NavLayout.For(e.NewSize.Width, Mode));
    }

    public NavMode Mode { get => (NavMode)GetValue(ModeProperty); set => SetValue(ModeProperty, value); }
    public bool IsNavVisible { get => (bool)GetValue(IsNavVisibleProperty); set => SetValue(IsNavVisibleProperty, value); }

    private void OnModeChanged()
    {
        // Uses the current ActualWidth because there is no new size to read here, unlike the
        // SizeChanged handler.
        SetValue(PlacementKey, NavLayout.For(ActualWidth, Mode));
        ApplyItemStyle();
    }

    public event System.EventHandler<(NavItem? Old, NavItem? New)>? SelectionChanged;

    public ObservableCollection<NavItem> Items
    {
        get => (ObservableCollection<NavItem>)GetValue(ItemsProperty);
        set => SetValue(ItemsProperty, value);
    }

    public NavItem? SelectedItem
    {
        get => (NavItem?)GetValue(SelectedItemProperty);
        set => SetValue(SelectedItemProperty, value);
    }

    public NavPlacement Placement => (NavPlacement)GetValue(PlacementProperty);

    public object? Header { get => GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }
    public object? Footer { get => GetValue(FooterProperty); set => SetValue(FooterProperty, value); }

    // Selects the item with the given TestId.
    public bool Select(string testId)
    {
        // Takes the first item with a matching TestId. If none matches it returns false and leaves
        // the selection unchanged.
        var item = Items.FirstOrDefault(i => i.TestId == testId);
        if (item is null) return false;
        SelectedItem = item;
        return true;
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        if (GetTemplateChild("PART_Nav") is ListBox nav)
        {
            _list = nav;
            ApplyItemStyle();
            // In Top placement the wheel scrolls the strip sideways. Example: a Delta of 120 (one
            // wheel notch up) moves HorizontalOffset left by 60.
            nav.PreviewMouseWheel += (_, e) =>
            {
                if (Placement == NavPlacement.Top &&
                    ScreenScaffold.FindChild<ScrollViewer>(nav) is { } sv)
                {
                    sv.ScrollToHorizontalOffset(sv.HorizontalOffset - e.Delta / 2.0);
                    e.Handled = true;
                }
            };
        }
    }

    // Automation ids and display names live on the item container.
    private void ApplyItemStyle()
    {
        if (_list is not { } nav) return;
        if (Mode == NavMode.Bottom)
        {
            // Bottom mode drops the custom container style and falls back to whatever the list
            // itself supplies.
            nav.ClearValue(ItemsControl.ItemContainerStyleProperty);
            return;
        }
        // Based on the implicit ListBoxItem style found from here, so the theme's look is kept and
        // only these setters are added.
        var style = new Style(typeof(ListBoxItem), TryFindResource(typeof(ListBoxItem)) as Style);
        style.Setters.Add(new Setter(AutomationProperties.AutomationIdProperty, new Binding("TestId")));
        style.Setters.Add(new Setter(AutomationProperties.NameProperty, new Binding("Label")));
        // A dynamic resource, so a density change updates the item height without rebuilding the
        // style.
        style.Setters.Add(new Setter(MinHeightProperty, new DynamicResourceExtension("Garvora.Density.NavItemMinHeight")));
        style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
        nav.ItemContainerStyle = style;
    }

    private void OnSelected(DependencyPropertyChangedEventArgs e) =>
        SelectionChanged?.Invoke(this, ((NavItem?)e.OldValue, (NavItem?)e.NewValue));

    // Preview so the shortcuts work from anywhere in the page. Ctrl+1..9
    // select the Nth nav item; in Bottom mode Ctrl+Tab / Ctrl+Shift+Tab cycle
    // between sections.
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);
        HandleKey(e);
    }

    public bool HandleKey(KeyEventArgs e)
    {
        // && binds tighter than ||. It exits when the key is already handled, or when the mode is
        // Bottom and the nav is hidden.
        if (e.Handled || Mode == NavMode.Bottom && !IsNavVisible) return false;
        var modifiers = Keyboard.Modifiers;
        if (Mode == NavMode.Bottom && e.Key == Key.Tab &&
            modifiers.HasFlag(ModifierKeys.Control) && !modifiers.HasFlag(ModifierKeys.Alt))
        {
            // Uses -1 when nothing is selected. If NavLayout.Cycle returns a negative index, the
            // selection is left unchanged.
            var current = SelectedItem is { } s ? Items.IndexOf(s) : -1;
            var next = NavLayout.Cycle(current, Items.Count,
                modifiers.HasFlag(ModifierKeys.Shift) ? -1 : 1);
            if (next >= 0) SelectedItem = Items[next];
            // The assignment sets Handled and returns true, so Ctrl+Tab is consumed in Bottom mode
            // even when the selection does not move.
            return e.Handled = true;
        }
        // Requires Control alone, so Ctrl+Shift+2 or Ctrl+Alt+2 select nothing.
        if (modifiers != ModifierKeys.Control) return false;
        // Maps D1..D9 and NumPad1..NumPad9 to indexes 0..8, using their contiguous Key values.
        // Example: Ctrl+3 gives 3 − 1 = index 2, the third item.
        var index = e.Key is >= Key.D1 and <= Key.D9 ? (int)e.Key - (int)Key.D1
            : e.Key is >= Key.NumPad1 and <= Key.NumPad9 ? (int)e.Key - (int)Key.NumPad1
            : -1;
        // Out-of-range digits, such as Ctrl+5 with three items, leave the key unhandled.
        if (index < 0 || index >= Items.Count) return false;
        SelectedItem = Items[index];
        return e.Handled = true;
    }
}
