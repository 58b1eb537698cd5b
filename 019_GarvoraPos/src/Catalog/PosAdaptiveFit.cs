/*
 * Layout math for a point-of-sale screen. It decides whether the header merges, whether the window
 * starts maximized, how many ticket rows fit above a function pad, which row items overflow behind
 * a "more" slot, and how many columns and rows a function pad gets. The methods take dip sizes and
 * the shared constants. FitRow counts wrapped lines with Lines, and FitPadCells uses PadRowsFor
 * and falls back to FitPad when no key is double-wide.
 */
namespace Garvora.Pos.Catalog;

public static class PosAdaptiveFit
{
    public const int MenuBarRows = 1;
    public const int TicketBarRows = 2;
    public const double PayMinMm = 15;
    /// <summary>
    /// 96 dip per inch over 25.4 mm per inch, so 15 mm is about 56.7 dip.
    /// </summary>
    public static double PayMinDip => PayMinMm * 96d / 25.4d;
    public const double PadMinButtonMd = 112;
    public const double PadMinButtonLg = 104;
    public const int PadColsMax = 6;
    public const int PadRowsMax = 3;
    public const double PadMinScreenHeight = 480;
    public const double MergedHeadMaxHeight = 800;
    public const double MergedHeadMinWidth = 900;
    public const double StartMaximizedMaxWidth = 1366;
    public const double StartMaximizedMaxHeight = 800;
    public const int TicketRowDip = 56;
    public const int TicketChromeDip = 240;
    public const int PadButtonMdDip = 56;
    public const int PadButtonLgDip = 74;
    public const int PadGapDip = 6;
    public const double KeyMinMm = 12;
    public const double TargetMinMm = 9;

    public static bool MergedHead(double width, double height) =>
        width >= MergedHeadMinWidth && height > 0 && height <= MergedHeadMaxHeight;

    public static bool StartMaximized(bool touch, double workWidthDip, double workHeightDip) =>
        touch && workWidthDip > 0 && workHeightDip > 0
        && workWidthDip <= StartMaximizedMaxWidth && workHeightDip <= MergedHeadMaxHeight;

    /// <summary>
    /// Rows are whole 56-dip slots left after chrome and pad, never negative. For example, 800 dip
    /// with no pad gives (800-240)/56 = 10 rows, and a two-row md pad takes 2*(56+6)=124, leaving
    /// 436/56 = 7 rows.
    /// </summary>
    public static int TicketRowsWithPad(double heightDip, PosFunctionPad? pad)
    {
        var padRows = pad is null ? 0
            : pad.Rows * ((pad.Large ? PadButtonLgDip : PadButtonMdDip) + PadGapDip);
        return Math.Max(0, (int)Math.Floor(
            (heightDip - TicketChromeDip - padRows) / (double)TicketRowDip));
    }

    public static bool PadCostsTicketRows(double heightDip, PosFunctionPad pad, PosScreenSizeClass sizeClass)
    {
        if (sizeClass is null || pad is null || heightDip <= 0) return false;
        var min = sizeClass.MinTicketRows;
        // If the ticket is already short without a pad, the pad is not counted as the cause.
        if (TicketRowsWithPad(heightDip, null) < min) return false;
        return TicketRowsWithPad(heightDip, pad) < min;
    }

    public static bool TicketCompact(double heightDip, PosScreenSizeClass sizeClass) =>
        sizeClass is not null && heightDip > 0
        && TicketRowsWithPad(heightDip, null) < sizeClass.MinTicketRows;

    public static double CompactKeyHeight(double? dipPerMm, double normal = 72d)
    {
        // A null, non-finite or non-positive density keeps the normal height.
        if (dipPerMm is not double k || !double.IsFinite(k) || k <= 0) return normal;
        // For example, k=3.78 gives ceil(12*3.78)=46, which then stays within 40..normal.
        return Math.Min(normal, Math.Max(40d, Math.Ceiling(KeyMinMm * k)));
    }

    /// <summary>
    /// Greedy wrap count: the first item always opens a line, an item wider than width still takes
    /// one line alone, and empty input gives 0.
    /// </summary>
    static int Lines(IEnumerable<double> widths, double width, double gap)
    {
        var lines = 0;
        double used = 0;
        foreach (var w in widths)
        {
            // While used is 0 no gap is added and no wrap happens, so zero-width items never push
            // a wrap.
            if (lines == 0 || (used > 0 && used + gap + w > width)) { lines++; used = w; }
            else used += (used > 0 ? gap : 0) + w;
        }
        return lines;
    }

    public static PosRowFit FitRow(
        IReadOnlyList<PosFitItem> items, double width, double moreWidth,
        int rows = 1, double gap = 8d, IReadOnlyDictionary<string, double>? keep = null)
    {
        var all = items.Select(i => i.Id).ToList();
        if (width <= 0 || double.IsInfinity(width) || double.IsNaN(width))
            return new PosRowFit(all, Array.Empty<string>());
        rows = Math.Max(1, rows);

        // Kept items use their fixed width from keep instead of their own width, and they are
        // never dropped below.
        double W(PosFitItem it) =>
            keep != null && keep.TryGetValue(it.Id, out var fw) ? fw : Math.Max(0, it.Width);

        var list = items.ToList();
        bool Fits(List<PosFitItem> l, bool withMore)
        {
            IEnumerable<double> more = withMore ? [moreWidth] : Array.Empty<double>();
            return Lines(l.Select(W).Concat(more), width, gap) <= rows;
        }

        // When everything fits without the more slot, nothing is hidden and the slot is not
        // reserved.
        if (Fits(list, false)) return new PosRowFit(all, Array.Empty<string>());

        var hidden = new List<PosFitItem>();
        // Drops the last non-kept item each pass and prepends it, so hidden keeps the original
        // order. The loop stops if only kept items remain, even when they still overflow.
        while (!Fits(list, true))
        {
            int drop = -1;
            for (var ix = list.Count - 1; ix >= 0; ix--)
                if (keep is null || !keep.ContainsKey(list[ix].Id)) { drop = ix; break; }
            if (drop < 0) break;
            hidden.Insert(0, list[drop]);
            list.RemoveAt(drop);
        }
        return new PosRowFit(list.Select(i => i.Id).ToList(), hidden.Select(i => i.Id).ToList());
    }

    public static PosRowFit FitTicketHeader(
        IReadOnlyList<PosFitItem> items, double width, double moreWidth, double gap = 8d) =>
        FitRow(items, width, moreWidth, 1, gap);

    public static double PadMinButton(PosFunctionPad pad) =>
        pad.ButtonSize == "md" ? PadMinButtonMd : PadMinButtonLg;

    public static PosFunctionPad FitPad(
        PosFunctionPad pad, int buttons, double width, PosFormFactor form, double gap = 8d)
    {
        if (width <= 0 || double.IsInfinity(width) || double.IsNaN(width)) return pad;
        // For example, width 500 with md (112) and gap 8 gives floor(508/120) = 4 columns.
        var byWidth = Math.Max(1, (int)Math.Floor((width + gap) / (PadMinButton(pad) + gap)));
        // Columns can only shrink from pad.Cols, capped at 3 on phones and 6 otherwise.
        var cols = Math.Max(1, Math.Min(Math.Min(pad.Cols, byWidth), form == PosFormFactor.Phone ? 3 : 6));
        var count = Math.Min(Math.Max(0, buttons), pad.Capacity);
        // Rows grow to hold the buttons, never drop below pad.Rows, and are capped at 3.
        var rows = Math.Min(Math.Max(pad.Rows, (int)Math.Ceiling(count / (double)cols)), 3);
        // Returns the same instance when nothing changed.
        return cols != pad.Cols || rows != pad.Rows ? pad with { Cols = cols, Rows = rows } : pad;
    }

    // span 2 = double-wide key; with a single column every key is one wide.
    public static int PadRowsFor(IReadOnlyList<int> spans, int cols, int maxRows, out int placed)
    {
        cols = Math.Max(1, cols);
        int row = 0, fill = 0, lastKeyRow = -1;
        placed = 0;
        foreach (var spanRaw in spans)
        {
            var span = spanRaw == 2 && cols >= 2 ? 2 : 1;
            // A double key that doesn't fit the rest of the row wraps and leaves a gap. For
            // example, spans [1,2,1] in 2 columns use 3 rows.
            if (fill + span > cols) { row++; fill = 0; }
            if (row >= maxRows) break;
            lastKeyRow = row;
            placed++;
            fill += span;
            if (fill >= cols) { row++; fill = 0; }
        }
        // Counts only rows that hold a key, and placed stops at maxRows.
        return lastKeyRow + 1;
    }

    public static PosFunctionPad FitPadCells(
        PosFunctionPad pad, IReadOnlyList<int> spans, double width, PosFormFactor form, double gap = 8d)
    {
        if (spans.All(s => s != 2)) return FitPad(pad, spans.Count, width, form, gap);
        if (width <= 0 || double.IsInfinity(width) || double.IsNaN(width)) return pad;
        var byWidth = Math.Max(1, (int)Math.Floor((width + gap) / (PadMinButton(pad) + gap)));
        var cols = Math.Max(1, Math.Min(Math.Min(pad.Cols, byWidth), form == PosFormFactor.Phone ? 3 : 6));
        const int capRows = 3;
        // First finds how many keys fit the pad's current layout, then recounts rows for just
        // those keys at the new column count with no row limit.
        PadRowsFor(spans, pad.Cols, pad.Rows, out var placed);
        var needed = PadRowsFor(spans.Take(placed).ToList(), cols, int.MaxValue, out _);
        var rows = Math.Min(Math.Max(pad.Rows, needed), capRows);
        return cols != pad.Cols || rows != pad.Rows ? pad with { Cols = cols, Rows = rows } : pad;
    }
}
