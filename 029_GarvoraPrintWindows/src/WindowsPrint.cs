/*
 * Builds the default print runtime with WPF text drawing plugged in.
 */
using System.Runtime.CompilerServices;
using System.Windows;

namespace Garvora.Print.Windows;

public static class WindowsPrint
{
    public static PrintRuntime CreateRuntime(string dataDir, string? deviceId = null)
        => PrintRuntime.CreateDefault(dataDir, new WpfTextRasterizer(), deviceId);
}
