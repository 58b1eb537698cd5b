using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Garvora.UI.Input;

namespace Garvora.UI.Theme;

/// <summary>
/// Makes panning a <see cref="ScrollViewer"/> work under touch: each viewer gets a
/// panning mode from <c>TouchPanningRule</c> when it loads, and a touch that lands on
/// an element declaring <c>OwnsTouch</c> suspends the viewer's manipulation until
/// that touch is released.
/// </summary>
public static class TouchScrolling
{
    /// <summary>
    /// Declares that an element's own press/drag gestures own touch, so an
    /// ancestor <see cref="ScrollViewer"/> suspends manipulation for a touch
    /// that starts on it.
    /// </summary>
    public static readonly DependencyProperty OwnsTouchProperty =
        DependencyProperty.RegisterAttached(
            "OwnsTouch",
            typeof(bool),
            typeof(TouchScrolling),
            new PropertyMetadata(false));

    /// <summary>Sets the <c>OwnsTouch</c> declaration.</summary>
    public static void SetOwnsTouch(UIElement element, bool value)
        => element.SetValue(OwnsTouchProperty, value);

    /// <summary>Gets the <c>OwnsTouch</c> declaration.</summary>
    public static bool GetOwnsTouch(UIElement element)
        => (bool)element.GetValue(OwnsTouchProperty);

    // Last device suppressed per viewer, -1 when none.
    private static readonly DependencyProperty SuspendedTouchProperty =
        DependencyProperty.RegisterAttached(
            "SuspendedTouch", typeof(int), typeof(TouchScrolling),
            new PropertyMetadata(-1));

    // Wire-once marker on the ScrollViewer itself: a viewer can be loaded many
    // times, and wiring once avoids stacking duplicate suppress / resume handlers.
    private static readonly DependencyProperty WiredProperty =
        DependencyProperty.RegisterAttached(
            "Wired", typeof(bool), typeof(TouchScrolling),
            new PropertyMetadata(false));

    private static bool _installed;

    /// <summary>
    /// Installs the touch preparation. Idempotent; safe to call before any window
    /// exists (class handlers are registered on the type, not an instance).
    /// </summary>
    public static void Install()
    {
        if (_installed)
        {
            return;
        }

        _installed = true;

        EventManager.RegisterClassHandler(
            typeof(ScrollViewer),
            FrameworkElement.LoadedEvent,
            new RoutedEventHandler(OnScrollViewerLoaded));

        // Marking boundary feedback handled stops the default behaviour of nudging the whole
        // window when a pan runs past the scroll end.
        EventManager.RegisterClassHandler(
            typeof(Window),
            UIElement.ManipulationBoundaryFeedbackEvent,
            new EventHandler<ManipulationBoundaryFeedbackEventArgs>(
                static (_, e) => e.Handled = true));

        DragScrolling.Install();
    }

    private static void OnScrollViewerLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not ScrollViewer sv)
        {
            return;
        }

        // Wired before the panning checks so that viewers with a preset mode still get the suspend
        // and resume handlers.
        Wire(sv);

        // Changes ScrollUnit only when nothing has set it. SetCurrentValue leaves styles and
        // bindings able to override it later.
        if (sv.TemplatedParent is ItemsControl owner
            && DependencyPropertyHelper.GetValueSource(
                owner, VirtualizingPanel.ScrollUnitProperty).BaseValueSource
                == BaseValueSource.Default)
        {
            owner.SetCurrentValue(
                VirtualizingPanel.ScrollUnitProperty, ScrollUnit.Item);
        }

        // A scroll viewer that already has a panning mode is left as it is.
        if (sv.PanningMode != PanningMode.None)
        {
            return;
        }

        // PanningMode is None at this point; the rule learns whether that None was set locally or
        // only defaulted.
        bool local = DependencyPropertyHelper.GetValueSource(
                sv, ScrollViewer.PanningModeProperty).BaseValueSource
            == BaseValueSource.Local;

        bool noH = sv.HorizontalScrollBarVisibility == ScrollBarVisibility.Disabled;
        bool noV = sv.VerticalScrollBarVisibility == ScrollBarVisibility.Disabled;

        var mode = TouchPanningRule.For(
            noH, noV, sv.TemplatedParent is TextBoxBase or PasswordBox, local);

        if (mode == TouchPanning.Leave)
        {
            return;
        }

        // Any mode other than the two single-axis ones maps to HorizontalFirst, since Leave has
        // already returned.
        sv.SetCurrentValue(
            ScrollViewer.PanningModeProperty,
            mode switch
            {
                TouchPanning.VerticalOnly => PanningMode.VerticalOnly,
                TouchPanning.HorizontalOnly => PanningMode.HorizontalOnly,
                _ => PanningMode.HorizontalFirst,
            });

        // Flicks are turned off so that a fast swipe on a panned viewer pans instead of raising a
        // flick gesture.
        Stylus.SetIsFlicksEnabled(sv, false);
    }

    private static void Wire(ScrollViewer sv)
    {
        if ((bool)sv.GetValue(WiredProperty))
        {
            return;
        }

        sv.SetValue(WiredProperty, true);

        // Suppress by touch id so only the touch that landed on an owning
        // element disables manipulation, and its release restores it.
        sv.PreviewTouchDown += (_, e) =>
        {
            // Only one suspended touch is tracked, so each new touch first clears any earlier
            // suspension. A missed touch-up therefore cannot leave manipulation off.
            Resume(sv);

            var down = e.OriginalSource as DependencyObject;

            // Viewers without a panning mode are left alone, because they have no manipulation to
            // suspend.
            if (sv.PanningMode != PanningMode.None && OwnedBelow(down, sv))
            {
                sv.SetValue(SuspendedTouchProperty, e.TouchDevice.Id);
                sv.IsManipulationEnabled = false;
            }
        };

        sv.PreviewTouchUp += (_, e) =>
        {
            // A different finger lifting does not end the suspension.
            if ((int)sv.GetValue(SuspendedTouchProperty) == e.TouchDevice.Id)
            {
                Resume(sv);
            }
        };
    }

    private static void Resume(ScrollViewer sv)
    {
        if ((int)sv.GetValue(SuspendedTouchProperty) < 0)
        {
            return;
        }

        sv.SetValue(SuspendedTouchProperty, -1);
        // Manipulation is re-enabled only while panning is still on, in case the mode changed
        // during the touch.
        if (sv.PanningMode != PanningMode.None)
        {
            sv.IsManipulationEnabled = true;
        }
    }

    // Walks from the touch source to, but not including, the raising
    // ScrollViewer and asks whether anything between declared itself interactive.
    private static bool OwnedBelow(DependencyObject? from, ScrollViewer sv)
    {
        // Stops at the viewer. A source outside the viewer walks up to the root and yields false.
        for (var d = from; d is not null && !ReferenceEquals(d, sv); d = Parent(d))
        {
            if (d is UIElement element && GetOwnsTouch(element))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Content elements such as Run are not visuals, and VisualTreeHelper.GetParent throws on them,
    /// so their logical parent is used instead.
    /// </summary>
    private static DependencyObject? Parent(DependencyObject d) =>
        d is Visual or Visual3D
            ? VisualTreeHelper.GetParent(d)
            : LogicalTreeHelper.GetParent(d);
}
