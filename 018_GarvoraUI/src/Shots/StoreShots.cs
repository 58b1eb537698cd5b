using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Garvora.UI.Shots;

/// <summary>
/// Store screenshots: when the environment variable <c>GARVORA_STORE_SHOTS</c> names a folder, F12 in any
/// window of the application saves that window as a PNG there. Without the variable nothing is attached.
/// </summary>
public static class StoreShots
{
    private const string FolderVariable = "GARVORA_STORE_SHOTS";

    private static string? _folder;

    public static void Attach(Application app)
    {
        ArgumentNullException.ThrowIfNull(app);
        var folder = Environment.GetEnvironmentVariable(FolderVariable);
        // A second Attach would register the class handler twice.
        if (string.IsNullOrWhiteSpace(folder) || _folder is not null)
            return;
        _folder = folder;
        EventManager.RegisterClassHandler(typeof(Window), UIElement.PreviewKeyDownEvent,
            new KeyEventHandler(OnKey), handledEventsToo: true);
    }

    private static void OnKey(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.F12 || sender is not Window { Content: FrameworkElement content } || _folder is null)
            return;
        e.Handled = true;
        Save(content, Path.Combine(_folder, $"shot-{DateTime.Now:yyyyMMdd-HHmmss-fff}.png"));
    }

    /// <summary>Renders the element at its screen DPI and writes it as a PNG file.</summary>
    private static void Save(FrameworkElement element, string path)
    {
        var dpi = VisualTreeHelper.GetDpi(element);
        var bitmap = new RenderTargetBitmap(
            (int)Math.Ceiling(element.ActualWidth * dpi.DpiScaleX),
            (int)Math.Ceiling(element.ActualHeight * dpi.DpiScaleY),
            dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
        bitmap.Render(element);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        using var file = File.Create(path);
        encoder.Save(file);
    }
}
