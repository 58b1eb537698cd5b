/*
 * Builds the printed stop-list as a kitchen document: a title block, a line per stopped item
 * grouped under category headings, and an item count. Stored ISO moments are converted into the
 * restaurant's time zone and formatted with a 12- or 24-hour clock chosen from the locale. Items
 * are grouped only where they arrive next to each other, so the input order decides the grouping.
 * Paper settings supply the header and footer text, the heading scale, the number of copies and
 * the rotation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Garvora.Orders.KitchenPaper;
namespace Garvora.Pos.Print;

/// <summary>The printed stop-list: name, category and until per item,
/// grouped by category.</summary>
public static class PosStopListPaper {
    public const string Doc = "kitchen.stoplist";

    static KitchenPrintLine T(string text, string? align = null, bool bold = false, int? size = null) =>
        new(Text: text, Align: align, Bold: bold, Size: size);

    static string Fill(string s, string k, string v) =>
        s.Replace("{" + k + "}", v, StringComparison.Ordinal);

    /// <summary>
    /// Blank or unparseable text gives null, which callers print as an empty string. A string
    /// without an offset is read as UTC.
    /// </summary>
    static DateTimeOffset? Instant(string? iso) =>
        !string.IsNullOrWhiteSpace(iso) &&
        DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var at) ? at : null;

    /// <summary>
    /// A blank or unknown zone id falls back to the machine's local zone rather than throwing.
    /// </summary>
    static DateTimeOffset Local(DateTimeOffset at, string timeZone) {
        TimeZoneInfo z;
        try {
            z = string.IsNullOrWhiteSpace(timeZone)
                ? TimeZoneInfo.Local : TimeZoneInfo.FindSystemTimeZoneById(timeZone);
        } catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException) {
            z = TimeZoneInfo.Local;
        }
        return TimeZoneInfo.ConvertTime(at, z);
    }

    /// <summary>
    /// Only plain "en" or en-US (with '-' or '_') uses a 12-hour clock. For example, "en_US" splits
    /// into [en, US] and gives 12h, while "en-GB" gives 24h.
    /// </summary>
    static bool Is12h(string? locale) {
        var r = (string.IsNullOrWhiteSpace(locale) ? "en" : locale).Replace('_', '-').Split('-');
        return r[0].Equals("en", StringComparison.OrdinalIgnoreCase) &&
               (r.Length == 1 || r[1].Equals("US", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Restaurant-local time, with the date when
    /// <paramref name="withDate"/> is set.</summary>
    public static string DayTime(string? iso, string? locale, string? timeZone, bool withDate) {
        var at = Instant(iso);
        if (at is not { } a) return "";
        var local = Local(a, timeZone);
        var twelve = Is12h(locale);
        var clock = twelve ? "hh:mm tt" : "HH:mm";
        // For example, 14:05 on 7 March prints as "03/07, 02:05 PM" in en-US and as "07.03, 14:05"
        // in other locales.
        var fmt = withDate ? (twelve ? "MM/dd, " : "dd.MM, ") + clock : clock;
        return local.ToString(fmt, CultureInfo.InvariantCulture);
    }

    /// <summary>The local calendar day of a moment.</summary>
    public static string DayKey(string? iso, string? timeZone) {
        var at = Instant(iso);
        if (at is not { } a) return "";
        return Local(a, timeZone).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    public static KitchenDocument Build(StopListData d) {
        var texts = KitchenDocs.Texts(d.Locale);
        var paper = d.Paper ?? KitchenPaperSettings.None;
        var lines = new List<KitchenPrintLine>();
        // Only scaled sizes above 1 are kept; anything else becomes null, which is normal size.
        // Lines added directly with lines.Add skip this scaling.
        void ln(KitchenPrintLine l) => lines.Add(l with {
            Size = paper.HeadSize(l.Size ?? 1) is > 1 and var k ? k : null });   // fold the head scale in

        ln(T(texts["stoplistTitle"], "center", bold: true, size: 2));
        if (!string.IsNullOrEmpty(d.LocationName))
            ln(T(d.LocationName, "center", bold: true));
        ln(T(Fill(texts["stoplistAsOf"], "time", DayTime(d.At, d.Locale, d.TimeZone, withDate: true)),
             "center", false));
        foreach (var h in paper.Header) lines.Add(T(h, "center", false));
        lines.Add(KitchenPrintLine.Rule());

        if (d.Items.Count == 0)
            lines.Add(T(texts["stoplistEmpty"], "center", false));
        else {
            // An until time on the same local day as the list prints as a clock time only, and on
            // any other day it includes the date.
            var today = DayKey(d.At, d.TimeZone);
            string? lastCat = null;
            foreach (var it in d.Items) {
                var cat = it.Category ?? "";
                // A new heading starts whenever the category changes, with a feed between groups
                // but none before the first. A blank category gets the feed but no heading.
                if (cat != lastCat) {
                    if (lastCat != null) lines.Add(KitchenPrintLine.Feed());
                    if (cat.Length > 0) lines.Add(T(cat, bold: true));
                    lastCat = cat;
                }
                lines.Add(T("- " + it.Name, bold: true));
                var bits = new List<string>();
                if (!string.IsNullOrEmpty(it.Until))
                    bits.Add(Fill(texts["stoplistUntil"], "time",
                        DayTime(it.Until, d.Locale, d.TimeZone, DayKey(it.Until, d.TimeZone) != today)));
                if (it.Everywhere) bits.Add(texts["stoplistEverywhere"]);
                if (bits.Count > 0) lines.Add(T("    " + string.Join(" · ", bits)));
            }
        }

        lines.Add(KitchenPrintLine.Rule());
        lines.Add(T(Fill(texts["itemsTotal"], "n",
            d.Items.Count.ToString(CultureInfo.InvariantCulture)), "center", false));
        foreach (var f in paper.Footer) lines.Add(T(f, "center", false));

        // Any width other than 32 prints at 42 columns. An empty or "utf8" codepage is passed on
        // as null.
        return new KitchenDocument(
            Width: d.Width == 32 ? 32 : 42,
            Lines: lines,
            Codepage: !string.IsNullOrEmpty(d.Codepage) && d.Codepage != "utf8" ? d.Codepage : null,
            Copies: paper.Copies, Rotate: paper.Rotate) { Kind = Doc };
    }
}
