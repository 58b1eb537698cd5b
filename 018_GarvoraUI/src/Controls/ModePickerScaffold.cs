/*
 * Startup surface whose background and font size come from dynamic resources. Its flow direction
 * follows the current language, and it is reapplied whenever the shared UiStrings table raises
 * PropertyChanged. Brand and Subtitle are plain strings for the template to display.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Garvora.UI.Localization;

namespace Garvora.UI.Controls;

/// <summary>Standard application startup/mode-picker surface.</summary>
public class ModePickerScaffold : ContentControl
{
    public static readonly DependencyProperty BrandProperty = DependencyProperty.Register(
        nameof(Brand), typeof(string), typeof(ModePickerScaffold), new PropertyMetadata(""));
    public static readonly DependencyProperty SubtitleProperty = DependencyProperty.Register(
        nameof(Subtitle), typeof(string), typeof(ModePickerScaffold), new PropertyMetadata(""));

    static ModePickerScaffold()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(ModePickerScaffold),
            new FrameworkPropertyMetadata(typeof(ModePickerScaffold)));
        // The scaffold itself never takes focus; focus goes to the content inside it.
        FocusableProperty.OverrideMetadata(typeof(ModePickerScaffold), new FrameworkPropertyMetadata(false));
    }

    public ModePickerScaffold()
    {
        SetResourceReference(BackgroundProperty, "Garvora.Brand.Bg.Brush");
        SetResourceReference(FontSizeProperty, "Garvora.Density.FontSize");
        // The weak event manager keeps the shared table from holding this scaffold alive. The
        // empty property name listens to changes of every property.
        PropertyChangedEventManager.AddHandler(Garvora.UI.Strings.UiStrings.Table,
            (_, _) => ApplyFlow(), "");
        // Applied once here, because the handler fires only on later changes.
        ApplyFlow();
    }

    private void ApplyFlow() =>
        FlowDirection = GarvoraLanguage.CurrentIsRightToLeft
            ? FlowDirection.RightToLeft
            : FlowDirection.LeftToRight;

    public string Brand { get => (string)GetValue(BrandProperty); set => SetValue(BrandProperty, value); }
    public string Subtitle { get => (string)GetValue(SubtitleProperty); set => SetValue(SubtitleProperty, value); }
}
