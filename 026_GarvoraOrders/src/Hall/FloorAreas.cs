/*
 * Resolves, checks and frames the rectangular zones of a hall plan. A hall's zones are its
 * explicit Areas, or else one implicit zone the size of the hall. Points and elements map to the
 * first zone that contains them, and the canvas is the union of the zone rectangles. Issues checks
 * the explicit zones and every element and returns coded problems whose keys carry the ids
 * involved. SchemeBounds and FocusRect build view frames from padded zone rectangles joined with
 * FloorGeometry content bounds, and Label builds display names.
 */
namespace Garvora.Orders.Hall;

/// <summary>Геометрия зон FloorPlan (порт V16 areas.js, без DOM).
/// Продукт-лимиты: candidates/build/floor-plan-reimpl-v1.md.</summary>
public sealed record FloorAreaIssue(string Code, string Key);

public static class FloorAreas
{
    public const string Indoor = "indoor";
    public const string Outdoor = "outdoor";
    public const string MainId = "area_main";

    /// <summary>
    /// MinSize is the smallest allowed zone width or height, CanvasMax caps the canvas extent,
    /// OverlapEps is the tolerance for overlap and containment checks, ViewPad pads each side of a
    /// view frame, and Eps is the tolerance for point tests.
    /// </summary>
    public const double MinSize = 4;
    public const double CanvasMax = 100;
    public const double OverlapEps = 0.1;
    public const double ViewPad = 0.4;
    private const double Eps = 1e-6;

    /// <summary>
    /// Uses MainId and the hall's Width and Height, and leaves X and Y at their defaults.
    /// </summary>
    public static FloorArea ImplicitMain(HallPlan hall) =>
        new() { Id = MainId, W = hall.Width, H = hall.Height };

    public static IReadOnlyList<FloorArea> AreasOf(HallPlan hall)
    {
        var a = hall.Areas;
        // A null or empty Areas gives a one-item list holding the implicit main zone, so callers
        // always get at least one zone.
        return a is { Count: > 0 } ? a : [ImplicitMain(hall)];
    }

    /// <summary>v16: явные areas есть и их > 1.</summary>
    public static bool IsMultiArea(HallPlan hall) => (hall.Areas?.Count ?? 0) > 1;

    /// <summary>
    /// Edges count as inside, with a 1e-6 tolerance. A point on an edge shared by two zones goes to
    /// whichever zone comes first in the list.
    /// </summary>
    private static bool Has(FloorArea a, double x, double y) =>
        x >= a.X - Eps && x <= a.X + a.W + Eps && y >= a.Y - Eps && y <= a.Y + a.H + Eps;

    public static FloorArea? AreaAt(HallPlan hall, double x, double y) =>
        AreasOf(hall).FirstOrDefault(a => Has(a, x, y));

    /// <summary>
    /// An element's zone is decided only by its centre. An element may reach past that zone, and
    /// Issues checks this separately.
    /// </summary>
    public static FloorArea? AreaOfElement(HallPlan hall, FloorElement el) =>
        AreaAt(hall, el.X + el.W / 2, el.Y + el.H / 2);

    public static IReadOnlyList<FloorElement> ElementsOfArea(HallPlan hall, string id) =>
        hall.Elements.Where(e => AreaOfElement(hall, e)?.Id == id).ToList();

    /// <summary>v16: > 0.1 по обеим осям (касание рёбрами не пересечение).</summary>
    public static bool Overlap(FloorArea a, FloorArea b)
    {
        // Each value is the length of the shared span on one axis and is negative when the spans
        // are apart. For X 0..5 and 5..9, ox = 5 - 5 = 0, which is not above 0.1, so touching does
        // not count. Moving the second zone to start at 4.8 gives ox = 0.2.
        var ox = Math.Min(a.X + a.W, b.X + b.W) - Math.Max(a.X, b.X);
        var oy = Math.Min(a.Y + a.H, b.Y + b.H) - Math.Max(a.Y, b.Y);
        return ox > OverlapEps && oy > OverlapEps;
    }

    /// <summary>Холст = union(areas); v16 Tidy 6 знаков (:0 → +0).</summary>
    public static FloorRect Canvas(IReadOnlyList<FloorArea> areas)
    {
        if (areas.Count == 0) return new(0, 0, 0, 0);
        var r = areas[0].Rect;
        foreach (var a in areas.Skip(1)) r = Union(r, a.Rect);
        return new(Tidy(r.X0), Tidy(r.Y0), Tidy(r.X1), Tidy(r.Y1));
    }

    private static double Tidy(double v)
    {
        // Rounds to 6 decimals. Returning a literal 0 turns -0 into +0, so -1e-9 comes out as 0.
        var t = Math.Round(v * 1e6) / 1e6;
        return t == 0 ? 0 : t;
    }

    public static FloorRect Union(FloorRect a, FloorRect b) =>
        new(Math.Min(a.X0, b.X0), Math.Min(a.Y0, b.Y0),
            Math.Max(a.X1, b.X1), Math.Max(a.Y1, b.Y1));

    /// <summary>Валидация WRITE: пусто = сохранять. Ключи — i18n admin/client.
    /// Entrypoint: rebuild только при IsMultiArea (v16 gate), иначе → 400 (ч.7.5.2).</summary>
    public static IReadOnlyList<FloorAreaIssue> Issues(HallPlan hall)
    {
        var list = hall.Areas;
        // With no explicit zones there is nothing to check, so the implicit main zone is never
        // validated.
        if (list is null || list.Count <= 0) return Array.Empty<FloorAreaIssue>();

        var issues = new List<FloorAreaIssue>();
        var ids = new HashSet<string>();
        foreach (var a in list)
        {
            // Each repeat of an id after its first use is reported.
            if (!ids.Add(a.Id))
                issues.Add(new("area-duplicate-id", "area-duplicate-id:" + a.Id));
            if (a.W < MinSize - Eps || a.H < MinSize - Eps)
                issues.Add(new("area-too-small", "area-too-small:" + a.Id));
        }

        // Each unordered pair is tested once, and the key joins the two ids in list order.
        for (var i = 0; i < list.Count; i++)
        for (var k = i + 1; k < list.Count; k++)
            if (Overlap(list[i], list[k]))
                issues.Add(new("area-overlap", "area-overlap:" + list[i].Id + "~" + list[k].Id));

        var c = Canvas(list);
        // The canvas must start at 0,0, and its far corner must match the hall's Width and Height,
        // both within Eps.
        if (Math.Abs(c.X0) > Eps || Math.Abs(c.Y0) > Eps)
            issues.Add(new("origin", "origin"));
        if (Math.Abs(hall.Width - c.X1) > Eps || Math.Abs(hall.Height - c.Y1) > Eps)
            issues.Add(new("canvas-mismatch", "canvas-mismatch"));
        if (c.X1 - c.X0 > CanvasMax + 1e-6 || c.Y1 - c.Y0 > CanvasMax + 1e-6)
            issues.Add(new("canvas-cap", "canvas-cap"));

        // Non-bindable elements may reach the larger of the hall size and the canvas edge.
        var maxX = Math.Max(hall.Width, c.X1);
        var maxY = Math.Max(hall.Height, c.Y1);
        foreach (var el in hall.Elements)
        {
            var b = FloorGeometry.ElementAabb(el);
            if (el.IsBindable)
            {
                // A bindable element must lie inside its centre's zone, within OverlapEps. The key
                // ends in "-" when the centre is in no zone.
                var area = AreaOfElement(hall, el);
                var inside = area != null
                    && b.X0 >= area.X - OverlapEps && b.Y0 >= area.Y - OverlapEps
                    && b.X1 <= area.X + area.W + OverlapEps && b.Y1 <= area.Y + area.H + OverlapEps;
                if (!inside) issues.Add(new("furniture-outside-area",
                    "furniture-outside-area:" + el.Id + "@" + (area?.Id ?? "-")));
            }
            else if (b.X0 < Math.Min(0, c.X0) - OverlapEps || b.Y0 < Math.Min(0, c.Y0) - OverlapEps
                     || b.X1 > maxX + OverlapEps || b.Y1 > maxY + OverlapEps)
                issues.Add(new("element-outside-canvas", "element-outside-canvas:" + el.Id));
        }

        return issues;
    }

    /// <summary>
    /// A rect 0,0,10,8 becomes -0.4,-0.4,10.4,8.4.
    /// </summary>
    private static FloorRect Padded(FloorRect r) =>
        new(r.X0 - ViewPad, r.Y0 - ViewPad, r.X1 + ViewPad, r.Y1 + ViewPad);

    /// <summary>v16: список зон → union зоны∪свои элементы (+0.4), чужие элементы
    /// зон не расширяют мир; fullscreen = тот же союз (B12).</summary>
    public static FloorRect SchemeBounds(HallPlan hall, bool bottomPlates = false)
    {
        // With one or no explicit zone, the frame is just the content bounds.
        if (!IsMultiArea(hall)) return FloorGeometry.ContentBounds(hall, bottomPlates);

        // Every zone adds its padded rectangle, whether or not it holds elements.
        var zones = AreasOf(hall).Select(a => Padded(a.Rect))
            .ToList();
        // With no elements, the frame is the union of the padded zones. Otherwise each padded zone
        // is joined onto the content bounds of the whole hall.
        return hall.Elements.Count == 0
            ? zones.Count == 0 ? FloorGeometry.ContentBounds(hall, bottomPlates)
                : zones.Aggregate(Union)
            : zones.Aggregate(FloorGeometry.ContentBounds(hall, bottomPlates), Union);
    }

    /// <summary>Рамка зумирования на зону (v16 focusArea union элементов зоны);
    /// null = зоны нет (сброс к общей рамке). ADDENDUM — зум на выбранную с горизонта
    /// карты; при фокусе не дефолтим на main.</summary>
    public static FloorRect? FocusRect(HallPlan hall, string areaId, bool bottomPlates = false)
    {
        // An unknown id gives null. Because AreasOf is used, MainId also resolves when the hall
        // has no explicit zones.
        var a = AreasOf(hall).FirstOrDefault(a => a.Id == areaId);
        if (a is null) return null;
        var els = ElementsOfArea(hall, areaId);
        var zone = Padded(a.Rect);
        if (els.Count == 0) return zone;
        // A copy of the hall holding only this zone's elements, so ContentBounds measures only
        // them.
        var sub = hall with { Elements = els.ToList() };
        return Union(zone, FloorGeometry.ContentBounds(sub, bottomPlates));
    }

    /// <summary>Имя зоны: свой name, иначе имя зала (первой) или «Зал N»;
    /// холодная — 🌿 префикс; i-я выбираемая (v16 toggleButton labels).</summary>
    public static string Label(FloorArea area, int index, string hallName)
    {
        // With an empty own name and hall "Terrace", index 0 gives "Terrace" and index 2 gives
        // "Terrace 3". With an empty hall name, index 2 gives "3".
        var own = area.Name.Trim();
        var hall = hallName.Trim();
        var baseName = own.Length > 0 ? own
            : hall.Length == 0 ? (index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture)
            : index == 0 ? hall : $"{hall} {index + 1}";
        return area.IsOutdoor ? "🌿 " + baseName : baseName;
    }
}
