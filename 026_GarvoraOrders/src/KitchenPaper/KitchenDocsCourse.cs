/*
 * Builds the fire-course slip that tells a station to serve a course, along with its headline.
 * CourseHeadline picks either the plain template or the one carrying the table number. BuildCourse
 * prints the station, order number, headline and meta line, then a guest-allergy block framed by
 * "!" rules, then every line sorted by course. KitchenAllergy normalises the guest's allergies
 * once and checks each dish against them. The Texts, Fill, TicketLabels and T helpers are the same
 * ones the expo builder uses.
 */
namespace Garvora.Orders.KitchenPaper;

public static partial class KitchenDocs
{
    /// <summary>Заголовок команды подать курс: с номером стола, если он задан и блок стола включён.</summary>
    public static string CourseHeadline(KitchenCourseData d, KitchenPaperSettings? paper = null)
    {
        var t = Texts(d.Locale);
        // A course of 0 or below prints as 1, and the number is formatted invariantly. Example:
        // course 0 gives "1".
        var n = (d.Course > 0 ? d.Course : 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
        // The table template applies only when TableName is non-empty and the table block is on,
        // with null paper read as KitchenPaperSettings.None. Example in "en": table "12", course 2
        // gives "TABLE 12 — FIRE COURSE 2".
        return string.IsNullOrEmpty(d.TableName) || !(paper ?? KitchenPaperSettings.None).BlockOn("table")
            ? Fill(t["fireCourse"], ("n", n))
            : Fill(t["fireCourseTable"], ("table", d.TableName!), ("n", n));
    }

    /// <summary>Чек подачи курса: станция, заказ, заголовок курса, вкладка · официант · время,
    /// блок аллергии гостя и позиции.</summary>
    public static KitchenDocument BuildCourse(KitchenCourseData data)
    {
        var t = Texts(data.Locale);
        var labels = TicketLabels(t);
        var paper = data.Paper ?? KitchenPaperSettings.None;
        var lines = new List<KitchenPrintLine>();
        var (item, sub) = paper.ItemSizes;
        void HeadLine(KitchenPrintLine l) => lines.Add(KitchenPaperSettings.WithSize(l,
            paper.HeadSize(l.Size ?? 1)));
        bool Block(string id, bool fallback = true) => paper.BlockOn(id, fallback);
        // Allergy helpers receive "en" for a null or empty locale; a whitespace locale is passed
        // through unchanged.
        var loc = string.IsNullOrEmpty(data.Locale) ? "en" : data.Locale;
        // The guest allergy is normalised once and reused by the warning block and by the check on
        // every line.
        var guest = KitchenAllergy.Normalize(data.GuestAllergy);
        // An empty dish-allergen mode means "always".
        var dishMode = string.IsNullOrEmpty(data.DishAllergensMode) ? "always" : data.DishAllergensMode;

        if (!string.IsNullOrEmpty(data.StationName)) HeadLine(T(data.StationName!, "center", true, 2));
        HeadLine(T("#" + data.OrderNumber, "center", true, 2));
        // Passes the same paper, so the table block setting controls the headline as well as the
        // meta line.
        HeadLine(T(">>> " + CourseHeadline(data, paper) + " <<<", "center", true, 2));
        var meta = new List<string>();
        if (!string.IsNullOrEmpty(data.TabName)) meta.Add(data.TabName!);
        if (!string.IsNullOrEmpty(data.WaiterName) && Block("waiter")) meta.Add(t["waiter"] + ": " + data.WaiterName);
        var time = Block("time") ? KitchenClock.HhMm(data.PrintedAt) : "";
        if (time.Length > 0) meta.Add(time);
        if (meta.Count > 0) HeadLine(T(string.Join(KitchenTicket.Sep, meta), "center"));
        foreach (var h in paper.Header) lines.Add(T(h, "center"));
        lines.Add(KitchenPrintLine.Rule());
        // An empty block prints nothing. Otherwise the first line is centered and the rest
        // left-aligned, all bold at size 2, between "!" rules.
        var allergyBlock = KitchenAllergy.BlockLines(guest, labels, loc);
        if (allergyBlock.Count > 0)
        {
            lines.Add(KitchenPrintLine.Rule("!"));
            for (var i = 0; i < allergyBlock.Count; i++)
                lines.Add(T(allergyBlock[i], i == 0 ? "center" : "left", true, 2));
            lines.Add(KitchenPrintLine.Rule("!"));
        }
        double total = 0;
        // Lines are only sorted by course here; unlike the expo, no course markers or station
        // groups are printed.
        var sorted = KitchenTicket.SortByCourse(data.Lines);
        for (var i = 0; i < sorted.Count; i++)
        {
            var raw = sorted[i];
            // Blank feed between items, but not before the first.
            if (i > 0) lines.Add(KitchenPrintLine.Feed(1)); // воздух между позициями
            total += double.IsNaN(raw.Qty) ? 0 : raw.Qty;
            // Title, options and note are read from the line returned by LineForPrint. The
            // quantity is summed from the original line above.
            var (l, contains) = KitchenAllergy.LineForPrint(raw, guest, dishMode, loc, true, labels);
            if (l.GuestNo is { } g && g != 0) lines.Add(KitchenPaperSettings.WithSize(T($"{t["guest"]} {g}"), sub));
            lines.Add(KitchenPaperSettings.WithSize(T(KitchenTicket.LineTitle(l), bold: true), item));
            // An empty contains text means nothing matched, so no line is added.
            var contain = KitchenAllergy.ContainsText(contains, labels, loc);
            if (contain.Length > 0) lines.Add(KitchenPaperSettings.WithSize(T("  " + contain, bold: true), sub));
            foreach (var o in KitchenLineFormat.FormatLineOptions(l, labels.Allergens, labels.Diet))
                lines.Add(KitchenPaperSettings.WithSize(T("  " + o), sub));
            if (KitchenLineFormat.FormatLineNote(l.Note) is { } beat)
                lines.Add(KitchenPaperSettings.WithSize(T("  " + beat, bold: true), sub));
        }
        lines.Add(KitchenPrintLine.Rule());
        lines.Add(T(Fill(t["itemsTotal"], ("n", KitchenJs.Num(total))), "center"));
        foreach (var f in paper.Footer) lines.Add(T(f, "center"));
        // The same width rule as the expo applies; Kind is what tells this slip apart from the
        // expo runner.
        return new KitchenDocument(data.Width == 32 ? 32 : 42, lines, true,
            KitchenTicket.CodepageOf(data.Codepage), paper.Copies, paper.Rotate)
        {
            Kind = "kitchen.course",
        };
    }
}
