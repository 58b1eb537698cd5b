namespace Garvora.Orders.Hall;

/// Осевой прямоугольник в метрах.
public readonly record struct FloorRect(double X0, double Y0, double X1, double Y1)
{
    public double W => X1 - X0;
    public double H => Y1 - Y0;
}

/// Геометрия редактора схемы зала: габарит, подсказки, порядок отрисовки, хит-тест.
/// Масштаб: 44 px/метр.
public static class FloorGeometry
{
    public const double TargetPx = 44;

    /// <summary>
    /// Bounds of the rectangle rotated about its centre. At 90° a 2×1 element gets hw 0.5 and hh 1.
    /// At 45° both are about 1.06.
    /// </summary>
    public static FloorRect ElementAabb(FloorElement el)
    {
        var cx = el.X + el.W / 2;
        var cy = el.Y + el.H / 2;
        var rad = (el.Rotation ?? 0) * Math.PI / 180;
        var c = Math.Abs(Math.Cos(rad));
        var s = Math.Abs(Math.Sin(rad));
        var hw = (el.W * c + el.H * s) / 2;
        var hh = (el.W * s + el.H * c) / 2;
        return new FloorRect(cx - hw, cy - hh, cx + hw, cy + hh);
    }

    /// Стабильная сортировка по слою.
    public static IReadOnlyList<FloorElement> DrawOrder(IEnumerable<FloorElement> elements)
        => [.. elements.OrderBy(e => e.Layer)];

    /// Габарит зала по элементам с полями: 0.8 м по бокам, 1.4 м сверху,
    /// снизу 0.6 м или 1.8 м под нижние плашки. Пустой зал — по width/height.
    public static FloorRect ContentBounds(HallPlan hall, bool bottomPlates = false)
    {
        // A hall with no elements uses width and height, each at least 1 m.
        if (hall.Elements.Count == 0)
            return new FloorRect(0, 0, Math.Max(1, hall.Width), Math.Max(1, hall.Height));

        var minX = double.MaxValue;
        var minY = double.MaxValue;
        var maxX = double.MinValue;
        var maxY = double.MinValue;
        foreach (var el in hall.Elements)
        {
            var a = ElementAabb(el);
            minX = Math.Min(minX, a.X0);
            minY = Math.Min(minY, a.Y0);
            maxX = Math.Max(maxX, a.X1);
            maxY = Math.Max(maxY, a.Y1);
        }
        var x0 = minX - 0.8;
        var y0 = minY - 1.4;
        // Both sides are at least 1 m. An element spanning x 2..3 gives x0 1.2 and x1 3.8.
        return new FloorRect(x0, y0, Math.Max(maxX + 0.8, x0 + 1), Math.Max(maxY + (bottomPlates ? 1.8 : 0.6), y0 + 1));
    }

    /// Наименьшая сторона среди посадочных мест в метрах (не меньше 0.25) или null.
    public static double? MinTargetCells(HallPlan hall)
    {
        var places = hall.Elements.Where(e => e.IsBoundPlace).ToList();
        if (places.Count == 0) return null;
        return Math.Max(0.25, places.Min(e => Math.Min(e.W, e.H)));
    }

    /// Расстояние от точки до повёрнутого прямоугольника элемента; 0 — внутри.
    public static double DistanceToElement(FloorElement el, double gx, double gy)
    {
        var cx = el.X + el.W / 2;
        var cy = el.Y + el.H / 2;
        // The negative angle turns the point into the element's unrotated local frame.
        var rad = -(el.Rotation ?? 0) * Math.PI / 180;
        var sdx = gx - cx;
        var sdy = gy - cy;
        var lx = sdx * Math.Cos(rad) - sdy * Math.Sin(rad);
        var ly = sdx * Math.Sin(rad) + sdy * Math.Cos(rad);
        // A point on the edge also counts as distance 0.
        var dx = Math.Max(0, Math.Abs(lx) - el.W / 2);
        var dy = Math.Max(0, Math.Abs(ly) - el.H / 2);
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// Хит-тест по посадочным местам в обратном порядке отрисовки (сверху вниз);
    /// внутри → этот элемент, иначе ближайший в пределах тач-мишени padCells.
    public static FloorElement? HitTest(IReadOnlyList<FloorElement> drawOrder, double gx, double gy, double padCells)
    {
        // Reversed so the element drawn on top is hit first.
        var tappable = drawOrder.Where(e => e.IsBoundPlace).Reverse().ToList();
        foreach (var el in tappable)
        {
            // This exact pass also catches large elements that get no slack in the second pass.
            if (DistanceToElement(el, gx, gy) == 0) return el;
        }

        FloorElement? best = null;
        var bestD = double.MaxValue;
        foreach (var el in tappable)
        {
            // Slack shrinks as the element grows. With pad 0.6, a 0.5 m table allows 0.35 m and a
            // 1.2 m table allows none.
            var maxD = Math.Max(0, padCells - Math.Min(el.W, el.H) / 2);
            if (maxD <= 0) continue;
            var d = DistanceToElement(el, gx, gy);
            // The strict comparison keeps the topmost element when distances tie.
            if (d <= maxD && d < bestD)
            {
                best = el;
                bestD = d;
            }
        }
        return best;
    }

    /// Подпись фигуры на схеме: bar/kitchen/WC или «?» у неизвестного kind.
    public static string? DefaultLabel(FloorElement el, string bar, string kitchen)
        => el.ResolvedKind switch
        {
            "bar" => bar,
            "kitchen" => kitchen,
            "wc" => "WC",
            _ => el.IsKnownKind ? null : "?",
        };
}
