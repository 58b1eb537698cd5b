/*
 * Turns a left-button press and drag inside any window into scrolling of the nearest ScrollViewer
 * that can move in the drag's direction, then keeps the list moving as a decaying fling after
 * release. Install hooks the tunnelling mouse events on every Window, including events already
 * handled. OnDown records a candidate press. OnMove calls TryStart until the pointer has moved far
 * enough, then sets the offset on each move. OnUp or a lost capture ends the drag through End. All
 * state is static, so only one drag and one fling exist at a time, and a ScrollViewer in a WPF
 * manipulation is left alone.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Garvora.UI.Input;

namespace Garvora.UI.Theme;

/// <summary>
/// Прокрутка-перетаскивание списков. Обработчики висят на всех окнах: нажатие мышью
/// (по умолчанию только то, что WPF промоутил из касания) и сдвиг дальше порога тянут
/// ближайший ScrollViewer по подходящей оси, отпускание даёт инерцию. Пока идёт
/// сенсорный жест WPF, список таскаем не мы.
/// </summary>
public static class DragScrolling
{
    /// <summary>
    /// Guards Install so that repeated calls do not register the class handlers twice.
    /// </summary>
    private static bool _installed;
    /// <summary>
    /// _window, _source and _down describe the press recorded by OnDown; a null _window means no
    /// press is tracked, and OnMove then ignores every event.
    /// </summary>
    private static Window? _window;
    private static DependencyObject? _source;
    private static Point _down;
    /// <summary>
    /// True when the press came from stylus or touch promotion; TryStart uses it only to pick the
    /// log message.
    /// </summary>
    private static bool _promoted;
    /// <summary>
    /// Non-null only after TryStart has chosen a target; together with _axis, _startOffset and
    /// _anchor it defines the active drag.
    /// </summary>
    private static ScrollViewer? _sv;
    private static DragAxis _axis;
    private static double _startOffset;
    private static Point _anchor;
    /// <summary>
    /// Fling state read on each frame by OnFrame; a null _flingSv means no fling is running.
    /// </summary>
    private static ScrollViewer? _flingSv;
    private static DragAxis _flingAxis;
    private static double _flingV;
    private static double _flingLastMs;

    public static Action<string>? Log { get; set; }
    public static MouseDragScroll Mode { get; set; } = MouseDragScroll.Promoted;

    /// <summary>
    /// Attached flag set true on a ScrollViewer between its ManipulationStarted and
    /// ManipulationCompleted, so TryStart stops its walk there and leaves the list to WPF touch
    /// panning.
    /// </summary>
    private static readonly DependencyProperty ManipulatingProperty =
        DependencyProperty.RegisterAttached("Manipulating", typeof(bool), typeof(DragScrolling),
            new PropertyMetadata(false));
    /// <summary>
    /// Kinds already reported by Once, compared ordinally.
    /// </summary>
    private static readonly HashSet<string> Logged = new(StringComparer.Ordinal);

    /// <summary>
    /// handledEventsToo lets a drag start even over controls that mark the mouse events handled.
    /// </summary>
    internal static void Install()
    {
        if (_installed) return;
        _installed = true;
        EventManager.RegisterClassHandler(typeof(Window), UIElement.PreviewMouseLeftButtonDownEvent,
            (MouseButtonEventHandler)OnDown, handledEventsToo: true);
        EventManager.RegisterClassHandler(typeof(Window), UIElement.PreviewMouseMoveEvent,
            (MouseEventHandler)OnMove, handledEventsToo: true);
        EventManager.RegisterClassHandler(typeof(Window), UIElement.PreviewMouseLeftButtonUpEvent,
            (MouseButtonEventHandler)OnUp, handledEventsToo: true);
        EventManager.RegisterClassHandler(typeof(ScrollViewer), UIElement.ManipulationStartedEvent,
            new EventHandler<ManipulationStartedEventArgs>((s, _) => Manipulating(s, true)), handledEventsToo: true);
        EventManager.RegisterClassHandler(typeof(ScrollViewer), UIElement.ManipulationCompletedEvent,
            new EventHandler<ManipulationCompletedEventArgs>((s, _) => Manipulating(s, false)), handledEventsToo: true);
    }

    /// <summary>
    /// Жест идёт - таскание мышью этого списка отдыхает.
    /// </summary>
    private static void Manipulating(object sender, bool on)
    {
        if (sender is not ScrollViewer sv) return;
        sv.SetValue(ManipulatingProperty, on);
        if (on) Once("touch", "прокрутка касанием WPF (PanningMode)");
    }

    private static void Once(string kind, string msg)
    {
        // A kind is recorded only while Log is set, so a kind skipped while Log was null is still
        // reported later; any exception from Log except OutOfMemoryException is swallowed.
        if (Log is null || !Logged.Add(kind)) return;
        try { Log(kind + ": " + msg); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { }
    }

    private static void OnDown(object sender, MouseButtonEventArgs e)
    {
        // A press inside the list that is currently flinging only stops the fling and is consumed,
        // so it neither clicks nor starts a drag.
        var flung = _flingSv;
        if (flung is not null && IsWithin(e.OriginalSource as DependencyObject, flung))
        {
            StopFling();                // пальцем по катящемуся списку = та же остановка
            e.Handled = true;           // внутри - не кликом, с тач-инженом контрол зачастую тронул бы
            Reset();
            return;
        }
        // Any other press stops a fling running elsewhere and clears leftover drag state before
        // the new press is considered.
        StopFling();
        Reset();
        if (Mode == MouseDragScroll.Off || sender is not Window window) return;
        // StylusDevice is non-null when WPF promoted this mouse event from stylus or touch input;
        // in Promoted mode a plain mouse press is ignored.
        _promoted = (e as MouseEventArgs)?.StylusDevice is not null;
        if (Mode == MouseDragScroll.Promoted && !_promoted) return;
        _window = window;
        _source = e.OriginalSource as DependencyObject;
        _down = e.GetPosition(window);
    }

    private static void OnMove(object sender, MouseEventArgs e)
    {
        if (_window is null || sender != _window) return;
        // Once the button is no longer pressed, the drag ends without a fling.
        if (e.LeftButton != MouseButtonState.Pressed) { End(fling: false); return; }
        var pos = e.GetPosition(_window);
        // Until TryStart succeeds, each move only tests the threshold and looks for a target.
        if (_sv is null && !TryStart(pos)) return;

        var sv = _sv!;
        var along = _axis == DragAxis.Vertical ? pos.Y : pos.X;
        var anchor = _axis == DragAxis.Vertical ? _anchor.Y : _anchor.X;
        // Content follows the pointer: with a start offset of 100 and an anchor Y of 200, moving
        // to Y 230 gives 100 - 30 = 70. The anchor is the point where the threshold was crossed,
        // so the list does not jump by the first 10 pixels.
        var offset = _startOffset - (along - anchor);
        if (_axis == DragAxis.Vertical) sv.ScrollToVerticalOffset(offset);
        else sv.ScrollToHorizontalOffset(offset);
        AddSample(along);
        // Marked handled so the content under the pointer does not also react to the move.
        e.Handled = true;
    }

    private static bool TryStart(Point p)
    {
        var dx = p.X - _down.X;
        var dy = p.Y - _down.Y;
        // The threshold is 10 device-independent pixels on the larger axis: a move of (6, 9) does
        // not start a drag, while (3, 10) does.
        if (Math.Max(Math.Abs(dx), Math.Abs(dy)) < 10) return false;
        ScrollViewer? target = null;
        var chosen = DragAxis.Vertical;
        // Walks from the pressed element toward the window, and the first enabled ScrollViewer
        // whose rule accepts the direction wins; an inner list that cannot move this way passes
        // the drag on to an outer one.
        for (var d = _source; d is not null && d != _window; d = Parent(d))
        {
            if (OwnsGesture(d)) break;            // чужой жест сильнее - не трогаем
            if (d is ScrollViewer sv && sv.IsEnabled)
            {
                if ((bool)sv.GetValue(ManipulatingProperty)) break;   // тач-жест - ему слово
                var (axisV, axisH) = Axes(sv);
                if (DragScrollRule.Start(dx, dy, axisV, axisH) is { } ax)
                {
                    target = sv;
                    chosen = ax;
                    break;
                }
            }
        }
        // Without a target the pending press is dropped, so later moves of the same press are
        // ignored.
        if (target is null) { Reset(); return false; }
        _sv = target;
        _axis = chosen;
        // OnMove adds the pointer travel measured from _anchor to this offset.
        _startOffset = chosen == DragAxis.Vertical ? target.VerticalOffset : target.HorizontalOffset;
        _anchor = p;
        Samples.Clear();
        // Capture keeps the moves and the release coming when the pointer leaves the list; Reset
        // later detaches the handler and releases the capture.
        target.CaptureMouse();
        target.LostMouseCapture += OnLostCapture;   // OS отняла захват - заканчиваем честно
        Once(_promoted ? "promoted" : "mouse",
            _promoted ? "прокрутка мышью из касания (WPF не отдал касание списку)"
                      : "прокрутка перетаскиванием мыши (сенсор отдаёт палец мышью)");
        return true;
    }

    /// <summary>
    /// Какими осями список умеет двигаться - по его PanningMode и тому, есть ли куда прокручивать.
    /// </summary>
    private static (bool Vertical, bool Horizontal) Axes(ScrollViewer sv)
    {
        var panning = sv.PanningMode;
        if (panning == PanningMode.None) return (false, false);
        // VerticalFirst and HorizontalFirst count for both axes and leave the choice to
        // DragScrollRule.Start. An axis also needs more than half a pixel of scrollable extent, so
        // a VerticalOnly list with ScrollableHeight 0 returns (false, false).
        var honoursV = panning is PanningMode.VerticalOnly or PanningMode.Both
            or PanningMode.VerticalFirst or PanningMode.HorizontalFirst;
        var honoursH = panning is PanningMode.HorizontalOnly or PanningMode.Both
            or PanningMode.VerticalFirst or PanningMode.HorizontalFirst;
        return (honoursV && sv.ScrollableHeight > 0.5, honoursH && sv.ScrollableWidth > 0.5);
    }

    private static bool OwnsGesture(DependencyObject d)
    {
        // Text inputs, scroll bars, thumbs and sliders keep their own drag behaviour; the walk in
        // TryStart stops at them, so no outer list scrolls either.
        if (d is TextBoxBase or PasswordBox or ScrollBar or Thumb or Slider) return true;
        if (d is not UIElement ui) return false;
        if (TouchScrolling.GetOwnsTouch(ui)) return true;
        // Only a locally set AllowDrop of true counts; a value that comes from a style or from
        // inheritance reads as unset here.
        var rule = ui.ReadLocalValue(UIElement.AllowDropProperty);
        return rule is bool drop && drop;
    }

    private static void OnUp(object sender, MouseButtonEventArgs e)
    {
        // A release with no drag started only clears the pending press.
        if (_sv is null) { Reset(); return; }
        // Marked handled so the release ends the drag instead of completing a click on the
        // content.
        e.Handled = true;
        End(fling: true);
    }

    private static void OnLostCapture(object sender, MouseEventArgs e)
    {
        // Reset detaches this handler before it releases capture, so only capture lost by other
        // means during the drag ends it here.
        if (sender == _sv) End(fling: false);
    }

    private static void End(bool fling)
    {
        var sv = _sv;
        var axis = _axis;
        // Velocity is computed before Reset clears Samples and the drag fields; it is negated
        // because the samples track the pointer, while the offset moves the opposite way.
        double v = fling ? DragScrollRule.Velocity(Samples, Clock.Elapsed.TotalMilliseconds) : 0;
        Reset();
        if (sv is null) return;
        if (v != 0) StartFling(sv, axis, velocity: -v);
    }

    private static void Reset()
    {
        var sv = _sv;
        _sv = null; _window = null; _source = null;
        Samples.Clear();
        if (sv is null) return;
        sv.LostMouseCapture -= OnLostCapture;
        if (sv.IsMouseCaptured) sv.ReleaseMouseCapture();
    }

    private static void AddSample(double pos)
    {
        // Samples older than 200 ms are dropped, but at least two remain: with samples at 0, 100
        // and 350 ms, adding the one at 350 removes only the sample at 0.
        var t = Clock.Elapsed.TotalMilliseconds;
        Samples.Add((t, pos));
        while (Samples.Count > 2 && t - Samples[0].T > 200) Samples.RemoveAt(0);
    }

    // ---- инерция: единственный таймер пакета, пока едет список ----

    private static void StartFling(ScrollViewer sv, DragAxis axis, double velocity)
    {
        _flingSv = sv;
        _flingAxis = axis;
        _flingV = velocity;
        _flingLastMs = Clock.Elapsed.TotalMilliseconds;
        // Removing the handler first keeps exactly one subscription when a new fling starts while
        // another is still running.
        CompositionTarget.Rendering -= OnFrame;
        CompositionTarget.Rendering += OnFrame;
    }

    private static void StopFling()
    {
        if (_flingSv is null) return;
        _flingSv = null;
        _flingV = 0;
        CompositionTarget.Rendering -= OnFrame;
    }

    private static void OnFrame(object? sender, EventArgs e)
    {
        var sv = _flingSv;
        // The fling also stops if the list is unloaded while it moves.
        if (sv is null || !sv.IsLoaded) { StopFling(); return; }
        var now = Clock.Elapsed.TotalMilliseconds;
        // Elapsed time is capped at 50 ms, so a stalled frame advances the list by at most one 50
        // ms step.
        var dt = Math.Min(now - _flingLastMs, 50);
        _flingLastMs = now;

        var (step, velocity) = DragScrollRule.Step(_flingV, dt);
        _flingV = velocity;

        var vertical = _flingAxis == DragAxis.Vertical;
        var offset = vertical ? sv.VerticalOffset : sv.HorizontalOffset;
        var max = vertical ? sv.ScrollableHeight : sv.ScrollableWidth;
        // The offset is clamped to the scrollable range; reaching either edge, or the velocity
        // decaying to zero, ends the fling.
        var next = Math.Clamp(offset + step, 0, max);
        if (vertical) sv.ScrollToVerticalOffset(next);
        else sv.ScrollToHorizontalOffset(next);

        if (velocity == 0 || next <= 0 || next >= max) StopFling();
    }

    private static bool IsWithin(DependencyObject? d, DependencyObject ancestor)
    {
        for (; d is not null; d = Parent(d)) if (d == ancestor) return true;
        return false;
    }

    /// <summary>
    /// Uses the visual parent and falls back to the logical parent when there is none; elements
    /// that are not visuals, such as text content, go by their logical parent only.
    /// </summary>
    private static DependencyObject? Parent(DependencyObject d)
        => d is Visual or Visual3D ? (VisualTreeHelper.GetParent(d) ?? LogicalTreeHelper.GetParent(d))
                                   : LogicalTreeHelper.GetParent(d);

    /// <summary>
    /// (time in ms, pointer position along the drag axis) pairs of the active drag, consumed by
    /// DragScrollRule.Velocity.
    /// </summary>
    private static readonly List<(double T, double Pos)> Samples = [];
    /// <summary>
    /// Monotonic clock shared by the drag samples and the fling frames.
    /// </summary>
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
}
