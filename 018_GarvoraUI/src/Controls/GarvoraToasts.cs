using System;
using System.Windows;
using Garvora.UI.Strings;

namespace Garvora.UI.Controls;

/// <summary>
/// Shows a non-blocking status notification (timed auto-hide, optional action).
/// Neutral button text lives in <see cref="UiStrings"/>.
/// </summary>
public static class GarvoraToasts
{
    /// <summary>Shows a toast on the anchor's screen; skipped when none is available. Text is localized at the call site.</summary>
    public static void Show(DependencyObject anchor, string text,
        string? actionText = null, Action? action = null)
        => ToastHost.For(anchor)?.Show(text, actionText, action);
}
