/*
 * Rewrites a receipt's line list using the settings in a PrintDocApplied: header and footer texts,
 * logos, per-part sizes, large or Font B text, code rows, feeds, cut, drawer, beep and copies.
 * Decorate runs the full pass, calling ApplyParts, then ApplyV2, then DocV2; DecorateV2 runs only
 * the ApplyV2 and DocV2 steps. Insert points come from the section finders (SubtitleIndex,
 * TitleEnd, FooterIndex, CoreEnd), which are recomputed before each insert because every insert
 * shifts the lines after it. When nothing changes, each method returns the same document instance,
 * so a reference check shows whether anything was edited.
 */
namespace Garvora.Orders.Bill;

public static partial class PrintDocPaper
{
    /// <summary>
    /// Works on a copy of doc.Lines and records in dirty whether anything was edited; the header,
    /// footer and top logo are only touched when texts is true, while the bottom logo and every
    /// later step run either way.
    /// </summary>
    public static PrintDocument Decorate(PrintDocument doc, PrintDocApplied ap, bool texts = false, PrintCodeVars? vars = null)
    {
        // Unresolved settings leave the document as it is.
        if (!ap.Resolved) return doc;
        var lines = doc.Lines.ToList();
        var dirty = false;
        if (texts)
        {
            // Prepared header rows go in at the subtitle, which is the first plain-size text
            // before any rule; with no subtitle they go right after the leading logo and large
            // title lines.
            if (ap.Header is { Count: > 0 } h && ap.HeaderRows is { } hr)
            {
                var sub = SubtitleIndex(lines);
                lines.InsertRange(sub >= 0 ? sub : TitleEnd(lines), hr);
                dirty = true;
            }
            else if (ap.Header is { Count: > 0 } hh)
            {
                int i;
                // Plain header strings are placed above the existing subtitle within the same
                // line, joined by newlines; e.g. header ["Branch 2"] with subtitle "Hotline 123"
                // gives "Branch 2\nHotline 123".
                if ((i = SubtitleIndex(lines)) >= 0) lines[i] = lines[i] with { Text = string.Join("\n", hh.Append(lines[i].Text ?? "")) };
                else lines.Insert(TitleEnd(lines), new PrintLine(Text: string.Join("\n", hh), Align: "center"));
                dirty = true;
            }
            // Footer rows go after the footer text line, or before any trailing feed-and-code
            // blocks when there is no footer.
            if (ap.Footer is { Count: > 0 } f && ap.FooterRows is { } fr)
            {
                var at = FooterIndex(lines);
                lines.InsertRange(at >= 0 ? at + 1 : CoreEnd(lines), fr);
                dirty = true;
            }
            else if (ap.Footer is { Count: > 0 } ff)
            {
                int i;
                // Prepend puts the existing footer text first, so the configured strings follow it
                // in the same line.
                if ((i = FooterIndex(lines)) >= 0) lines[i] = lines[i] with { Text = string.Join("\n", ff.Prepend(lines[i].Text ?? "")) };
                else lines.Insert(CoreEnd(lines), new PrintLine(Text: string.Join("\n", ff), Align: "center"));
                dirty = true;
            }
            // With LogoTopSet, a leading image is always dropped, so an empty LogoTop removes the
            // logo instead of keeping it.
            if (ap.LogoTopSet)
            {
                if (lines.Count > 0 && lines[0].Type == "image") lines.RemoveAt(0);
                if (ap.LogoTop is { Length: > 0 } lt) lines.Insert(0, new PrintLine(Type: "image", Align: "center", Image: lt));
                dirty = true;
            }
        }
        if (ap.LogoBottom is { Length: > 0 } lb)
        {
            var at = FooterIndex(lines);
            // FooterIndex is recomputed on the current list, so the logo lands after whatever text
            // now ends the core section.
            lines.Insert(at >= 0 ? at + 1 : CoreEnd(lines), new PrintLine(Type: "image", Align: "center", Image: lb));
            dirty = true;
        }
        // The fallback of 42 characters matches the 80 mm value in PaperChars.
        var width = ap.Width ?? doc.Width ?? 42;
        // body holds the indices ApplyParts rewrote; they stay valid only because nothing is
        // inserted until ApplyV2 runs after the size loops, and those loops skip these lines.
        var body = ap.PrintParts.Count > 0 ? ApplyParts(lines, width, ap.PrintParts, ap.FontBRaster) : null;
        if (body is not null) dirty = true;
        if (ap.FontSize == "large")
        {
            // Only the first two rules matter: item rows sit between them and totals come after
            // the second.
            var rules = Enumerable.Range(0, lines.Count).Where(i => lines[i].Type == "rule").ToList();
            int? topR = rules.Count > 0 ? rules[0] : null, botR = rules.Count > 1 ? rules[1] : null;
            for (var i = 0; i < lines.Count; i++)
            {
                var cols = lines[i];
                if (cols.Type != "cols" || body?.Contains(i) == true) continue;
                // Item columns collapse into one bold size-2 text padded to half width; e.g. at
                // width 42, "Tea" and "9.00" become "Tea", 14 spaces, then "9.00" (21 characters).
                if (topR is { } tr && botR is { } br && i > tr && i < br)
                    lines[i] = new PrintLine(Text: HalfWidthCols(cols.Left ?? "", cols.Right ?? "", width), Align: null, Bold: true, Left: null, Right: null, Size: 2) { Font = cols.Font };
                else if (cols.Bold && botR is { } m && i > m)
                    lines[i] = new PrintLine(Text: $"{cols.Left} {cols.Right}", Align: "center", Bold: true, Size: 2) { Font = cols.Font };
            }
            dirty = true;
        }
        if (ap.FontB)
        {
            // Font B is only set on text and cols lines that ApplyParts left alone, and on
            // non-ASCII lines only when FontBRaster allows it.
            for (var i = 0; i < lines.Count; i++)
                if (body?.Contains(i) != true && (lines[i].Type ?? "text") is "text" or "cols" && (ap.FontBRaster || !RasterText(lines[i])))
                    lines[i] = lines[i] with { Font = "b" };
            dirty = true;
        }
        if (ApplyV2(lines, ap, vars)) dirty = true;
        var docV2 = DocV2(doc, ap);
        // DocV2 returns doc itself when cut, drawer and beep need no change, so a new reference
        // means an edit.
        if (!ReferenceEquals(docV2, doc)) dirty = true;
        // A bottom feed is only added when the job still cuts, and its count is capped at 255.
        if (ap.FeedBottom is { } fd && fd > 0 && docV2.Cut) { lines.Add(new PrintLine(Type: "feed", Count: Math.Min(255, fd))); dirty = true; }
        // Copies go into the document only when they print in one job; otherwise Jobs counts
        // separate print jobs and doc.Copies is kept.
        var copies = ap.CopiesInOneJob && ap.Copies > 1 ? ap.Copies : doc.Copies;
        // A set Width alone still forces a new document, even when no line was edited.
        if (!dirty && ap.Width is null && copies == doc.Copies) return doc;
        return docV2 with {
            Width = ap.Width ?? doc.Width,
            Lines = lines,
            Copies = copies
        };
    }

    /// <summary>
    /// Inserts the code rows that ap.CodeRows builds for the "top" and "bottom" slots, plus a top
    /// feed, editing lines in place; returns whether anything was added.
    /// </summary>
    public static bool ApplyV2(List<PrintLine> lines, PrintDocApplied ap, PrintCodeVars? vars)
    {
        var dirty = false;
        if (ap.CodeRows is { } cv)
        {
            // When vars is missing, an all-null set is passed so the row builder always receives
            // an instance.
            var vr = vars ?? new PrintCodeVars(null, null, null, null, null, null, null, null, null, null);
            var top = cv("top", vr, ap.Caps);
            if (top.Count > 0)
            {
                var rule = lines.FindIndex(l => l.Type == "rule");
                // Top code rows go right before the first rule, or after the title block when the
                // receipt has no rule.
                lines.InsertRange(rule >= 0 ? rule : TitleEnd(lines), top);
                dirty = true;
            }
            var bottom = cv("bottom", vr, ap.Caps);
            if (bottom.Count > 0)
            {
                // Bottom rows go before the trailing feed-and-code blocks, so those blocks stay
                // last.
                lines.InsertRange(CoreEnd(lines), bottom);
                dirty = true;
            }
        }
        // No top feed is added when the layout is rotated by 90; the count is capped at 255.
        if (ap.FeedTop is { } ft && ft > 0 && ap.Rotate != 90)
        {
            lines.Insert(0, new PrintLine(Type: "feed", Count: Math.Min(255, ft)));
            dirty = true;
        }
        return dirty;
    }

    /// <summary>
    /// Applies only the code rows, the top feed and the cut, drawer and beep settings, to a
    /// document that may already end with a bottom feed.
    /// </summary>
    public static PrintDocument DecorateV2(PrintDocument doc, PrintDocApplied ap, PrintCodeVars? vars = null)
    {
        if (!ap.Resolved) return doc;
        var lines = doc.Lines.ToList();
        PrintLine feedTail = null;
        // A trailing feed is lifted off first so that bottom code rows are inserted before it
        // rather than after it.
        if (ap.FeedBottom is { } fb && fb > 0 && lines.Count > 0 && lines[^1].Type == "feed") { feedTail = lines[^1]; lines.RemoveAt(lines.Count - 1); }
        var applied = ApplyV2(lines, ap, vars);
        var v2 = DocV2(doc, ap);
        // The feed is put back only if the job still cuts; otherwise it is dropped and applied is
        // forced true so the trimmed list is returned.
        if (feedTail is not null && v2.Cut) lines.Add(feedTail);
        else if (feedTail is not null) applied = true;
        if (!applied && ReferenceEquals(v2, doc)) return doc;
        return v2 with { Lines = lines };
    }

    /// <summary>
    /// Makes a changed copy only when a setting differs from the document, and returns doc itself
    /// otherwise.
    /// </summary>
    public static PrintDocument DocV2(PrintDocument doc, PrintDocApplied ap)
    {
        var v2 = doc;
        switch (ap.Cut)
        {
            case "none": if (v2.Cut || v2.PartialCut) v2 = v2 with { Cut = false, PartialCut = false }; break;
            // A partial cut needs a full cut already set and printer caps that report PartialCut;
            // without both, the document stays as it is.
            case "partial": if (v2.Cut && ap.Caps?.PartialCut == true && !v2.PartialCut) v2 = v2 with { PartialCut = true }; break;
            case "full": if (v2.PartialCut) v2 = v2 with { PartialCut = false }; break;
        }
        if (ap.Drawer is { } d && v2.OpenDrawer != d) v2 = v2 with { OpenDrawer = d };
        // Beep only adds the default when the document has none; a false or null Beep never clears
        // an existing one.
        if (ap.Beep == true && v2.Beep is null) v2 = v2 with { Beep = PrintBeep.Default };
        return v2;
    }

    // Chuỗi thuần ASCII đo được trên PrintBuilder; còn lại là tiếng Việt → phải in raster,
    // không được đánh dấu Font-B (FontA của máy không có dấu).

    public static bool RasterText(PrintLine l) => (l.Text + l.Left + l.Right).Any(ch => ch > 127);

    /// <summary>
    /// Pads so the right text ends at half the width (at least 8); when both sides don't fit, they
    /// are joined by one space, and an empty right returns left alone.
    /// </summary>
    public static string HalfWidthCols(string left, string right, int width)
    {
        var half = Math.Max(8, width / 2);
        if (right.Length == 0) return left;
        int l = CodePoints(left), r = CodePoints(right);
        return l + r < half ? left + new string(' ', half - l - r) + right : left + " " + right;
    }
}
