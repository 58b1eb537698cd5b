/*
 * Inverted bool-to-visibility mapping: true collapses, while false, null or any non-bool shows the
 * element; Instance lets markup share one converter.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace Garvora.UI.Markup;

public sealed class InverseBoolToVisibilityConverter : IValueConverter
{
    public static InverseBoolToVisibilityConverter Instance { get; } = new();

    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => value is bool inverted && inverted ? Visibility.Collapsed : Visibility.Visible;
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => !(value is Visibility visibility && visibility == Visibility.Visible);
}
