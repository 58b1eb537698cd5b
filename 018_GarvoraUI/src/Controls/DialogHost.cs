/*
 * Shows modal dialogs as a stack. Each entry pairs a dialog with the TaskCompletionSource behind
 * its ShowAsync task and with the element that had focus when it opened. ShowAsync pushes an entry
 * and shows the dialog. Close pops the top entry, shows the dialog beneath or hides the host,
 * restores focus and then completes the task. Close is reached from the top dialog's
 * CloseRequested, a backdrop click or Escape. Current and IsOpen are written only by Show and
 * Close, and For finds a host from any element.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Garvora.UI.Controls;

// Modal dialog host. Overlays the window with a backdrop and hosts a stack
// of dialogs; the topmost one is Current.
[TemplatePart(Name = "PART_Backdrop", Type = typeof(Border))]
public class DialogHost : Control
{
    /// <summary>
    /// Read-only, so outside code can bind to Current through CurrentProperty but only Show and
    /// Close can set it.
    /// </summary>
    private static readonly DependencyPropertyKey CurrentKey =
        DependencyProperty.RegisterReadOnly(nameof(Current), typeof(GarvoraDialog), typeof(DialogHost),
            new PropertyMetadata(null));
    public static readonly DependencyProperty CurrentProperty = CurrentKey.DependencyProperty;

    private static readonly DependencyPropertyKey IsOpenKey =
        DependencyProperty.RegisterReadOnly(nameof(IsOpen), typeof(bool), typeof(DialogHost), new PropertyMetadata(false));
    public static readonly DependencyProperty IsOpenProperty = IsOpenKey.DependencyProperty;

    static DialogHost()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(DialogHost), new FrameworkPropertyMetadata(typeof(DialogHost)));
        // The host itself never takes focus, so Tab and focus land on the dialog content.
        FocusableProperty.OverrideMetadata(typeof(DialogHost), new FrameworkPropertyMetadata(false));
    }

    // Each entry remembers the control that had keyboard focus when the dialog
    // opened, so closing returns focus there instead of leaving it inside the
    // (now hidden) dialog.
    private readonly Stack<(GarvoraDialog Dialog, TaskCompletionSource<bool> Result, IInputElement? Origin)> _stack = new();

    /// <summary>
    /// Starts collapsed; Show makes it visible, and Close collapses it again once the stack is
    /// empty.
    /// </summary>
    public DialogHost() => Visibility = Visibility.Collapsed;

    public GarvoraDialog? Current => (GarvoraDialog?)GetValue(CurrentProperty);
    public bool IsOpen => (bool)GetValue(IsOpenProperty);

    /// <summary>
    /// Opening a second dialog stacks it on top. The first dialog's task stays pending until its
    /// own entry is popped.
    /// </summary>
    public Task<bool> ShowAsync(GarvoraDialog dialog)
    {
        ArgumentNullException.ThrowIfNull(dialog);
        var tcs = new TaskCompletionSource<bool>();
        // Capture before Show() moves focus into the dialog.
        _stack.Push((dialog, tcs, Keyboard.FocusedElement));
        // Close removes this handler, so a popped dialog can no longer close whichever dialog is
        // on top.
        dialog.CloseRequested += OnCloseRequested;
        Show(dialog);
        return tcs.Task;
    }

    public void Close(bool result)
    {
        if (_stack.Count == 0) return;
        // Always pops the topmost entry, whichever caller asked for the close.
        var (dialog, tcs, origin) = _stack.Pop();
        dialog.CloseRequested -= OnCloseRequested;

        // The dialog underneath becomes Current again and gets focus through Show's deferred call.
        if (_stack.Count > 0) Show(_stack.Peek().Dialog);
        else
        {
            SetValue(CurrentKey, null);
            SetValue(IsOpenKey, false);
            Visibility = Visibility.Collapsed;
        }

        // Focus goes back only when an origin was captured and it is not a UIElement that is now
        // invisible.
        if (origin is { } toFocus && toFocus is not UIElement { IsVisible: false })
            Keyboard.Focus(toFocus);
        // Completed last, so code that resumes after awaiting ShowAsync sees the popped stack and
        // the restored focus.
        tcs.TrySetResult(result);
    }

    private void Show(GarvoraDialog dialog)
    {
        SetValue(CurrentKey, dialog);
        SetValue(IsOpenKey, true);
        Visibility = Visibility.Visible;
        // Deferred at Input priority, so focusing and announcing run after the property and
        // visibility changes above have been processed.
        Dispatcher.BeginInvoke(() =>
        {
            dialog.FocusInitial();
            dialog.Announce();
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    private void OnCloseRequested(object? sender, bool result)
    {
        // Requests from dialogs that are not on top are ignored.
        if (_stack.Count > 0 && ReferenceEquals(_stack.Peek().Dialog, sender)) Close(result);
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        if (GetTemplateChild("PART_Backdrop") is Border backdrop)
        {
            backdrop.MouseLeftButtonDown += (_, e) =>
            {
                // When no dialog is current, or the current one allows it, a backdrop click
                // cancels with false. Otherwise the click is left unhandled.
                if (Current?.CloseOnBackdrop ?? true) { Close(false); e.Handled = true; }
            };
        }
    }

    // Escape resolves as cancel / false.
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);
        // The preview (tunnelling) event sees Escape before the dialog content does. The IsOpen
        // check lets Escape pass through when no dialog is showing.
        if (e.Key == Key.Escape && IsOpen) { Close(false); e.Handled = true; }
    }

    // The DialogHost lives in the shell's ScreenScaffold: resolve it from the
    // element's own tree first, then fall back to the window visual tree.
    public static DialogHost? For(DependencyObject element)
    {
        if (ScreenScaffold.Of(element)?.Dialogs is { } host) return host;
        if (Window.GetWindow(element) is { } window) return FindIn(window);
        return null;
    }

    /// <summary>
    /// Depth-first over visual children; the first DialogHost in child order wins.
    /// </summary>
    private static DialogHost? FindIn(DependencyObject root)
    {
        for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if (child is DialogHost h) return h;
            if (FindIn(child) is { } found) return found;
        }
        return null;
    }
}
