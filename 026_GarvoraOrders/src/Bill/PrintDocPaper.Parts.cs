/*
 * Resizes receipt sections (header, items, totals, footer) from a map of part name to size, and
 * wraps text to fit. Sections are found by position: the header comes before the first rule, items
 * sit between the first and second rule, totals follow the second rule up to the footer or the
 * trailing code blocks, and the footer is the line FooterIndex picks. ApplyParts edits lines in
 * place and returns the indices it touched so Decorate can skip them. WrapPrintText and
 * HalfWidthRows measure in Unicode code points rather than UTF-16 chars, so a surrogate pair
 * counts once.
 */
namespace Garvora.Orders.Bill;

public static partial class PrintDocPaper
{
    /// <summary>
    /// A preset that sets every part to xl and allows Font B on non-ASCII text.
    /// </summary>
    public static HashSet<int> ApplyXl(List<PrintLine> lines, int width) => ApplyParts(lines, width, new Dictionary<string, string>
    {
        ["header"] = "xl",
        ["items"] = "xl",
        ["total"] = "xl",
        ["footer"] = "xl"
    }, fontBRaster: true);

    /// <summary>
    /// small uses Font B unless the text needs raster printing and fontBRaster is off, in which
    /// case any font is cleared; large doubles Height; any other size keeps the line unchanged.
    /// </summary>
    public static PrintLine PartLine(PrintLine l, string size, bool fontBRaster) => size switch
    {
        "small" => fontBRaster || !RasterText(l) ? l with { Font = "b" } : l with { Font = null },
        "large" => l with { Height = 2 },
        _ => l
    };

    /// <summary>
    /// Sizes missing from parts stay null and leave that section untouched. The returned set also
    /// lists size-2 header lines under xl or large, even though they are not changed.
    /// </summary>
    public static HashSet<int> ApplyParts(List<PrintLine> lines, int width, IReadOnlyDictionary<string, string> parts, bool fontBRaster)
    {
        parts.TryGetValue("header", out var headerSize);
        parts.TryGetValue("items", out var itemsSize);
        parts.TryGetValue("total", out var totalSize);
        parts.TryGetValue("footer", out var footerSize);
        // xl text is wrapped to half the width, at least 8 columns.
        var half = Math.Max(8, width / 2);
        var rules = Enumerable.Range(0, lines.Count).Where(i => lines[i].Type == "rule").ToList();
        var topR = rules.Count > 0 ? rules[0] : -1;
        var botR = rules.Count > 1 ? rules[1] : -1;
        var footer = FooterIndex(lines);
        // Totals stop at the footer line, or before the trailing feed-and-code blocks when there
        // is no footer.
        var end = footer >= 0 ? footer : CoreEnd(lines);
        var set = new HashSet<int>();
        for (var i = 0; i < lines.Count; i++)
        {
            var l = lines[i];
            var text = IsText(l);

            // The footer is checked first so the footer line is never handled as header, item or
            // total.
            if (i == footer)
            {
                if (footerSize is null) continue;
                // Unwrapped keeps the original text alongside the wrapped copy.
                lines[i] = footerSize == "xl" ? new PrintLine(Text: WrapPrintText(l.Text ?? "", half), Align: "center", Size: 2) { Unwrapped = l.Text ?? "" } : PartLine(l with { Align = "center" }, footerSize, fontBRaster);
                set.Add(i);
                continue;
            }

            // With no rule, topR is -1 and only the footer can change.
            if (topR >= 0 && i < topR)
            {
                // Header
                if (text && headerSize != null)
                {
                    // Lines already at size 2 keep their size under xl and large; only small
                    // restyles them.
                    if (headerSize == "xl")
                    {
                        if (l.Size != 2) lines[i] = new PrintLine(Text: WrapPrintText(l.Text ?? "", half), Align: "center", Size: 2) { Unwrapped = l.Text ?? "" };
                    }
                    else if (l.Size == 2)
                    {
                        if (headerSize == "small") lines[i] = PartLine(l, "small", fontBRaster);
                    }
                    else lines[i] = PartLine(l, headerSize, fontBRaster);
                    set.Add(i);
                }
            }
            else if (topR >= 0 && i > topR && i < (botR >= 0 ? botR : end))
            {
                // The item section runs to the second rule, or to the footer or core end when
                // there is only one rule.
                if (itemsSize is null) continue;

                if (itemsSize == "xl")
                {
                    // xl cols become one bold size-2 text block laid out by HalfWidthRows.
                    if (l.Type == "cols") lines[i] = new PrintLine(Text: HalfWidthRows(l.Left ?? "", l.Right ?? "", width), Bold: true, Size: 2);
                    else if (text)
                    {
                        // Other xl item text gets double height and loses Font B; text already at
                        // size 2 is skipped.
                        if (l.Size != 2) lines[i] = (l with { Height = 2 }) with { Font = null };
                        else continue;
                    }
                    else continue;
                }
                else if (l.Type == "cols") lines[i] = PartLine(l, itemsSize, fontBRaster);
                else if (text)
                {
                    if (l.Size != 2) lines[i] = PartLine(l, itemsSize, fontBRaster);
                    else continue;
                }
                else continue;
                set.Add(i);
            }
            else if (botR >= 0 && i > botR && i < end && l.Type == "cols" && totalSize is not null)
            {
                // Only cols lines count as totals, and xl keeps their Bold flag.
                lines[i] = totalSize == "xl" ? new PrintLine(Text: HalfWidthRows(l.Left ?? "", l.Right ?? "", width), Bold: l.Bold, Size: 2) : PartLine(l, totalSize, fontBRaster);
                set.Add(i);
            }
        }
        return set;
    }

    /// <summary>
    /// Greedy word wrap per paragraph, measured in code points; words longer than the limit are cut
    /// into limit-sized pieces. E.g. with cols 5, "abcdefgh ij" gives "abcde", "fgh", "ij".
    /// </summary>
    public static string WrapPrintText(string text, int cols)
    {
        // A limit of at least 1 keeps the chunking loop from stalling on zero or negative widths.
        var limit = Math.Max(1, cols);
        var quiet = new List<string>();
        foreach (var paragraph in text.Split('\n'))
        {
            if (CodePoints(paragraph) <= limit) { quiet.Add(paragraph); continue; }
            var cur = "";
            foreach (var words in paragraph.Split(' '))
            {
                var line = Runes(words);
                // Before a long word is chunked, the line in progress is flushed so the word's
                // pieces start on new lines.
                while (line.Count > limit) { if (cur.Length > 0) quiet.Add(cur); cur = ""; quiet.Add(string.Concat(line.Take(limit))); line = line.Skip(limit).ToList(); }
                // Runs of spaces produce empty words, which are skipped, so wrapped paragraphs
                // lose extra spaces.
                if (line.Count == 0) continue;
                var split = string.Concat(line);
                if (cur.Length == 0) cur = split;
                else if (CodePoints(cur) + 1 + line.Count <= limit) cur = cur + " " + split;
                else { quiet.Add(cur); cur = split; }
            }
            if (cur.Length > 0) quiet.Add(cur);
        }
        return string.Join("\n", quiet);
    }

    /// <summary>
    /// Wraps left to half width and right-aligns right on the last left line if it fits after a
    /// space, or on its own line otherwise. E.g. at width 42, "Coffee" and "12.50" give "Coffee",
    /// 10 spaces, then "12.50".
    /// </summary>
    public static string HalfWidthRows(string left, string right, int width)
    {
        var half = Math.Max(8, width / 2);
        // A blank left yields no lines, so only the padded right remains.
        var lLines = left.Trim().Length > 0 ? WrapPrintText(left, half).Split('\n').ToList() : new List<string>();
        if (right.Length == 0) return string.Join("\n", lLines);
        int rw = CodePoints(right);
        // A right value at least half the width wide is placed without padding.
        string Pad(string line) => rw < half ? new string(' ', half - rw - CodePoints(line)) + right : right;
        var last = lLines.Count > 0 ? lLines[^1] : "";
        if (lLines.Count > 0 && CodePoints(last) + 1 + rw <= half) lLines[^1] = last + Pad(last);
        else lLines.Add(Pad(""));
        return string.Join("\n", lLines);
    }

    /// <summary>
    /// One string per code point, so surrogate pairs are never split.
    /// </summary>
    static List<string> Runes(string s) => s.EnumerateRunes().Select(r => r.ToString()).ToList();

    static int CodePoints(string s)
    {
        var n = 0;
        // A lone surrogate counts as one code point.
        for (var i = 0; i < s.Length; i++) { if (char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1])) i++; n++; }
        return n;
    }
}
