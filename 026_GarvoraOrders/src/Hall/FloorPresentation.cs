using System;

using Garvora.Pos.Hall;

namespace Garvora.Orders.Hall;

/// <summary>
/// Выразительный, но сдержанный стиль площадки по типу декора (цвет, заливка, тень).
/// Неизвестные типы получают нейтральный вид; текст рисуется без рамки и заливки.
/// </summary>
public readonly record struct FloorDecorStyle(uint Fill, uint? Stroke,
    bool Ellipse = false, bool Dashed = false, int Steps = 0, bool Transparent = false);

public static class FloorDecor
{
    /// <summary>Цвет подписей — общий для декора и столов.</summary>
    public const uint LabelColor = 0x475569;

    public static readonly FloorDecorStyle Unknown =
        new(0xF8FAFC, 0x94A3B8, Dashed: true);

    /// <summary>Вид декора по его типу.</summary>
    public static FloorDecorStyle Of(string kind) => kind switch
    {
        "wall" => new FloorDecorStyle(0x334155, null),
        "window" => new FloorDecorStyle(0xDBEAFE, 0x60A5FA),
        "door" => new FloorDecorStyle(0xB45309, null),
        "bar" => new FloorDecorStyle(0xFEF3C7, 0xD97706),
        "wc" => new FloorDecorStyle(0xEDE9FE, 0x8B5CF6),
        "kitchen" => new FloorDecorStyle(0xFFE4E6, 0xFB7185),
        "entrance" => new FloorDecorStyle(0xF0FDF4, 0x22C55E, Dashed: true),
        "stairs" => new FloorDecorStyle(0xF1F5F9, 0x64748B, Steps: 5),
        "elevator" => new FloorDecorStyle(0xE2E8F0, LabelColor),
        "plant" => new FloorDecorStyle(0x86EFAC, 0x22C55E, Ellipse: true),
        "text" => new FloorDecorStyle(0, null, Transparent: true),
        _ => Unknown,
    };

    /// <summary>Подпись стены/двери приходится на разделительную линию — её не рисуют.</summary>
    public static bool ShowsLabel(string kind) =>
        kind is not ("wall" or "door");
}

/// <summary>Чистые расчёты видового окна плана: масштабы, допуск зума, сдвиги.</summary>
public sealed record FloorViewport(FloorRect Bounds, double ViewportWidth, double ViewportHeight,
    double Pad, double FitScale, double StartScale, double MinScale, double MaxScale)
{
    /// <summary>Размер рисунка в коэффициенте масштабирования, включая полые поля.</summary>
    public double ContentWidth(double scale) => Bounds.W * scale + 2 * Pad;

    public double ContentHeight(double scale) => Bounds.H * scale + 2 * Pad;

    /// <summary>Допуск сдвига: мелкий по размеру рисунок остаётся посреди, крупный — лишь бы не уходил за поле.</summary>
    public (double X, double Y) ClampOffset(double x, double y, double scale)
    {
        // Content smaller than the window is centred and cannot be panned. Larger content is
        // clamped so neither gap exceeds Pad. With content 500, view 300 and Pad 8, x stays within
        // [-192, 8].
        double Axis(double v, double content, double view) =>
            content <= view ? (view - content) / 2 + Pad : Math.Clamp(v, view - content + Pad, Pad);
        return (Axis(x, ContentWidth(scale), ViewportWidth), Axis(y, ContentHeight(scale), ViewportHeight));
    }

    /// <summary>Единый масштаб без разворота, рисунок посреди окна.</summary>
    public FloorView Fit() => At(FitScale);

    /// <summary>Стартовый масштаб с верхнего левого угла — план позволяет листать в стороны.</summary>
    public FloorView Start() => At(StartScale, Pad, Pad);

    private FloorView At(double scale, double? x = null, double? y = null)
    {
        // Callers pass both x and y or neither; only x is checked.
        if (x is null)
        {
            x = (ViewportWidth - ContentWidth(scale)) / 2 + Pad;
            y = (ViewportHeight - ContentHeight(scale)) / 2 + Pad;
        }
        var (cx, cy) = ClampOffset(x.Value, y!.Value, scale);
        return new FloorView(scale, cx, cy);
    }

    /// <summary>Крупный план прямоугольника площадки (в пределах самой площадки).</summary>
    public FloorView Focus(FloorRect rect)
    {
        var xa = Math.Max(rect.X0, Bounds.X0); var ya = Math.Max(rect.Y0, Bounds.Y0);
        var xb = Math.Min(rect.X1, Bounds.X1); var yb = Math.Min(rect.Y1, Bounds.Y1);
        // The rect is clipped to the bounds. If it lies wholly outside, it is kept unclipped.
        if (xb > xa && yb > ya) rect = new FloorRect(xa, ya, xb, yb);
        var innerW = Math.Max(1, ViewportWidth - 2 * Pad);
        var innerH = Math.Max(1, ViewportHeight - 2 * Pad);
        // Sides are floored at 0.5, so a zero-size rect does not divide by zero.
        var scale = Math.Clamp(
            Math.Min(innerW / Math.Max(0.5, rect.W), innerH / Math.Max(0.5, rect.H)),
            MinScale, MaxScale);
        // This puts the rect's centre in the middle of the window, then clamps it like any pan.
        var (offX, offY) = ClampOffset(
            ViewportWidth / 2 - ((rect.X0 + rect.X1) / 2 - Bounds.X0) * scale,
            ViewportHeight / 2 - ((rect.Y0 + rect.Y1) / 2 - Bounds.Y0) * scale, scale);
        return new FloorView(scale, offX, offY);
    }

    /// <summary>Масштабирование вокруг точки окна.</summary>
    public FloorView ZoomAt(FloorView v, double fx, double fy, double factor)
    {
        var scale = Math.Clamp(v.Scale * factor, MinScale, MaxScale);
        // The ratio uses the clamped scale, so the plan point under (fx, fy) stays fixed even when
        // the zoom hits a limit.
        var r = scale / v.Scale;
        var (offX, offY) = ClampOffset(fx - (fx - v.OffsetX) * r, fy - (fy - v.OffsetY) * r, scale);
        return new FloorView(scale, offX, offY);
    }

    /// <summary>Сдвиг с соблюдением тех же границ, как и при подходе.</summary>
    public FloorView PanBy(FloorView v, double dx, double dy)
    {
        var (x, y) = ClampOffset(v.OffsetX + dx, v.OffsetY + dy, v.Scale);
        return v with { OffsetX = x, OffsetY = y };
    }

    /// <summary>Масштаб в допустимых границах, сдвиг — в пределах площадки.</summary>
    public FloorView Keep(FloorView v)
    {
        // Re-clamping lets a view survive a change of viewport size or limits.
        var scale = Math.Clamp(v.Scale, MinScale, MaxScale);
        var (offX, offY) = ClampOffset(v.OffsetX, v.OffsetY, scale);
        return new FloorView(scale, offX, offY);
    }

    /// <summary>Координаты плана для точки окна.</summary>
    public (double X, double Y) ToCells(FloorView v, double px, double py) =>
        (Bounds.X0 + (px - v.OffsetX) / v.Scale, Bounds.Y0 + (py - v.OffsetY) / v.Scale);

    /// <summary>Координаты окна для точки плана.</summary>
    public (double X, double Y) ToScreen(FloorView v, double gx, double gy) =>
        (v.OffsetX + (gx - Bounds.X0) * v.Scale, v.OffsetY + (gy - Bounds.Y0) * v.Scale);

    /// <summary>
    /// Размер окна по раскладке и допуск зума: плотный план подходит с запасом до
    /// укрупнения, разреженный — не выше обычного; укрупнение ограничено рекомендованной
    /// высотой окна, сдвиг — полем.
    /// </summary>
    public static FloorViewport Of(FloorRect bounds, double? minCell, double width, double maxHeight,
        double pad = 8, double targetPx = 44)
    {
        // Every scale divides by bounds.W and bounds.H, so both must be positive; a zero side
        // gives an infinite scale.
        var innerW = Math.Max(1, width - 2 * pad);
        var innerH = Math.Max(1, maxHeight - 2 * pad);
        var fit = Math.Min(innerW / bounds.W, innerH / bounds.H);
        // The tap scale makes the smallest cell targetPx pixels wide. With minCell 22 and targetPx
        // 44 it is 2. Without minCell it is 0, so the plan starts at fit.
        var tapScale = minCell is { } mc ? targetPx / mc : 0;
        // The zoom ceiling is at least 4× fit and at least 1.5× the tap scale (3 in the example
        // above).
        var maxScale = Math.Max(4 * fit, minCell is { } m ? 1.5 * targetPx / m : 0);
        var start = Math.Min(Math.Max(fit, tapScale), maxScale);
        // Height is never below the fitted plan's height and grows toward the start scale's
        // height. Both are capped by maxHeight.
        var height = Math.Max(
            Math.Min(bounds.H * start + 2 * pad, maxHeight),
            Math.Min(maxHeight, bounds.H * fit + 2 * pad));
        // Fit is recomputed for the chosen height, which may be below maxHeight. MinScale then
        // allows zooming out to 80% of this fit.
        var fitScale = Math.Min(innerW / bounds.W, Math.Max(1, height - 2 * pad) / bounds.H);
        return new FloorViewport(bounds, width, height, pad, fitScale, start, 0.8 * fitScale,
            Math.Max(maxScale, start));
    }
}

/// <summary>Масштаб и сдвиг видового окна плана.</summary>
public readonly record struct FloorView(double Scale, double OffsetX, double OffsetY);

/// <summary>
/// Live-признаки стола, которые накладываются на раскладку поверх статуса:
/// занят/прошёл чек и хочет расплатиться, уборка, резерв, вызов официанта.
/// </summary>
public sealed record TableFloorSignals(bool Occupied = false, bool Ready = false,
    TableHousekeeping? Housekeeping = null, bool ReservationNow = false,
    bool ReservationSoon = false, bool CallActive = false);
