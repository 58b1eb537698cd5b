using System.Text.Json.Nodes;
using Garvora.Pos.Catalog;
using Garvora.Pos.Design.Model;

namespace Garvora.Pos.Design.Look;

/// <summary>One placed key of the keypad: its grid row, column and span, and its rectangle.</summary>
public readonly record struct PosPadKeyRect(string Id, int Row, int Col, int Span, double X, double Y, double Width, double Height);

/// <summary>The keypad grid: its columns and rows, the placed keys and the ids that did not fit.</summary>
public sealed record PosPadGridLayout(int Cols, int Rows, IReadOnlyList<PosPadKeyRect> Keys, IReadOnlyList<string> Overflow);

/// <summary>Whole-key placement of the keypad: equal cells on one gap, a key spanning at most two columns, one grid
/// rule for both orientations. The runtime paints exactly these rects and the lint checks exactly these rules.</summary>
public static class PosPadGrid
{
    /// <summary>A key's column span: two when the design asks for two and the grid has at least two columns, else
    /// one. Exposed so the palette lint measures the identical rule the runtime packs.</summary>
    public static int SpanOf(JsonObject? padSpan, string id, int cols)
    {
        // Only a numeric span of exactly 2 widens a key. A missing id, another number or a
        // one-column grid gives 1.
        if (cols >= 2 && Garvora.Pos.Design.Model.PosDesignJson.Number(padSpan?[id]) == 2)
            return 2;
        return 1;
    }
    /// <summary>The keypad grid at <paramref name="cols"/>×<paramref name="rows"/> over <paramref name="width"/>×<paramref name="height"/>:
    /// packed by <see cref="PosScreenDesigns.PadCells"/>, then sized into equal cells on one <paramref name="gap"/>.
    /// Pass a non-positive size to get zero-sized rects that carry only row, column and span.</summary>
    public static PosPadGridLayout Layout(
        IEnumerable<string> ids, JsonObject? padSpan, int cols, int rows, double width, double height, double gap = 8)
    {
        // Clamping to one keeps the cell division and gap counts from going to zero or negative.
        cols = Math.Max(1, cols);
        rows = Math.Max(1, rows);
        // A missing span map is read as empty, so every key spans one column.
        var (cells, overflow) = PosScreenDesigns.PadCells(ids, padSpan ?? new JsonObject(), cols, rows);
        // A zero, negative or non-finite size yields zero-sized rects at the origin.
        var sizable = width > 0 && height > 0 && double.IsFinite(width) && double.IsFinite(height);
        // Gaps sit only between cells: width 400, 4 columns, gap 8 gives (400 − 24) / 4 = 94. Cell
        // size floors at 0 when gaps exceed the size.
        var cw = sizable ? Math.Max(0, (width - gap * (cols - 1)) / cols) : 0;
        var ch = sizable ? Math.Max(0, (height - gap * (rows - 1)) / rows) : 0;
        var gg = sizable ? gap : 0;

        // A two-column key covers the gap it straddles. At cw 94, a key at column 1 starts at x
        // 102, and a span of 2 is 196 wide.
        var keys = cells.Select(c => new PosPadKeyRect(
            c.Id, c.Row, c.Col, c.Span,
            c.Col * (cw + gg), c.Row * (ch + gg),
            cw * c.Span + gg * (c.Span - 1), ch)).ToList();
        return new PosPadGridLayout(cols, rows, keys, overflow);
    }

    /// <summary>The registry adapter — the one call the runtime and the lint share: the effective grid comes from
    /// <see cref="PosAdaptiveFit.FitPadCells"/> with each key's span, then <see cref="Layout"/> sizes its packed cells
    /// into the width.</summary>
    public static PosPadGridLayout? Of(PosScreenDesign d, Garvora.Pos.Catalog.PosFunctionPad pad,
        double width, double height, Garvora.Pos.Catalog.PosFormFactor form, double gap = 8)
    {
        var dpad = d.Pad;
        // Returns null when the design has no pad or no cells.
        if (dpad is null || dpad.Cells.Count == 0) return null;   // no pad cells yet
        // Requires padSpan to be present as a JSON object; otherwise the cast throws.
        var spans = (JsonObject)d.Design["padSpan"]!;
        var ids = dpad.Cells.Select(c => c.Id).ToList();
        // The span vector rides the fit so a two-column key is counted as two columns.
        var spanv = ids.Select(id => SpanOf(spans, id, pad.Cols)).ToList();
        // The fit picks the effective columns and rows from the width and form factor.
        var fit = PosAdaptiveFit.FitPadCells(pad, spanv, width, form, gap);
        var layout = Layout(ids, spans, fit.Cols, fit.Rows, width, height, gap);
        // The design's own overflow keys join the ones the grid could not hold.
        return layout with { Overflow = [.. layout.Overflow, .. dpad.Overflow] };
    }
}
