/*
 * Button whose content is one grid cell that layers a text label over a spinner. Any change to
 * IsLoading or Label runs Refresh, which swaps which of the two is visible and copies Label into
 * the automation name. Refresh also sets a busy item status while loading and re-coerces
 * IsEnabled. The IsEnabled coercion ANDs the inherited coercion with !IsLoading, so a loading
 * button is disabled whatever value is set on it.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace Garvora.UI.Controls;

// A primary Button that can show a loading state with a Spinner.
// The label stays as the accessible name; IsLoading disables the control
// and reports a busy status to UIA clients.
public class LoadingButton : Button
{
    public static readonly DependencyProperty IsLoadingProperty = DependencyProperty.Register(
        nameof(IsLoading), typeof(bool), typeof(LoadingButton),
        new PropertyMetadata(false, (d, _) => ((LoadingButton)d).Refresh()));

    public static readonly DependencyProperty LabelProperty = DependencyProperty.Register(
        nameof(Label), typeof(string), typeof(LoadingButton),
        new PropertyMetadata(string.Empty, (d, _) => ((LoadingButton)d).Refresh()));

    /// <summary>
    /// Refresh hides the label with Hidden rather than Collapsed, so it keeps its width and the
    /// button does not shrink to the spinner's 20 pixels.
    /// </summary>
    private readonly TextBlock _label = new()
    {
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center
    };

    private readonly Spinner _spinner = new()
    {
        Width = 20,
        Height = 20,
        Visibility = Visibility.Collapsed,
        Stroke = Brushes.White
    };

    static LoadingButton()
    {
        // Chains the existing coercion instead of replacing it. Example: IsEnabled set true while
        // IsLoading is true coerces to false, and re-coercing after IsLoading turns false yields
        // true again.
        var baseCoerce = IsEnabledProperty.GetMetadata(typeof(LoadingButton)).CoerceValueCallback;
        IsEnabledProperty.OverrideMetadata(
            typeof(LoadingButton),
            new FrameworkPropertyMetadata(true, null, (d, v) =>
                (bool)(baseCoerce != null ? baseCoerce(d, v) : v) && !((LoadingButton)d).IsLoading));
    }

    public LoadingButton()
    {
        // A dynamic resource reference, so a later change to that resource restyles the button.
        SetResourceReference(StyleProperty, "Garvora.Style.PrimaryButton");
        HorizontalAlignment = HorizontalAlignment.Stretch;
        HorizontalContentAlignment = HorizontalAlignment.Center;

        var grid = new Grid();
        grid.Children.Add(_label);
        grid.Children.Add(_spinner);
        Content = grid;
    }

    public bool IsLoading
    {
        get => (bool)GetValue(IsLoadingProperty);
        set => SetValue(IsLoadingProperty, value);
    }

    public string Label
    {
        get => (string)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    private void Refresh()
    {
        _label.Text = Label;
        _label.Visibility = IsLoading ? Visibility.Hidden : Visibility.Visible;
        _spinner.Visibility = IsLoading ? Visibility.Visible : Visibility.Collapsed;
        AutomationProperties.SetName(this, Label);
        // An empty string reports no status once loading ends.
        AutomationProperties.SetItemStatus(this, IsLoading ? "busy" : "");
        // IsEnabled's coerced value depends on IsLoading, but WPF does not re-coerce it when
        // IsLoading changes, so the re-coercion is forced here.
        CoerceValue(IsEnabledProperty);
    }
}
