using System.Windows;
using System.Windows.Controls;

namespace Garvora.UI.Windowing;

/// <summary>Fits a content-sized dialog window to the screen it opens on.</summary>
public static class DialogWindowFit
{
    /// <summary>
    /// Puts <paramref name="content"/> into <paramref name="dialog"/>, caps the window at the work area and
    /// lets the content scroll when it is taller, so no part of the dialog ends up off screen.
    /// </summary>
    public static void Apply(Window dialog, FrameworkElement content)
    {
        var area = SystemParameters.WorkArea;
        dialog.MaxWidth = area.Width;
        dialog.MaxHeight = area.Height;
        dialog.SetResourceReference(Control.BackgroundProperty, "Garvora.Brand.Surface.Brush");
        dialog.Content = new ScrollViewer
        {
            Content = content,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
    }
}
