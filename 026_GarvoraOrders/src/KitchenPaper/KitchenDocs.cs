/*
 * Turns plain order data into the expo runner: one print document for a whole order. Texts
 * resolves the locale strings and Fill substitutes placeholders. ExpoGroups buckets lines by
 * station, and SortExpo orders each bucket by course through KitchenTicket.SortByCourse. BuildExpo
 * then emits the header, notes, grouped items with course markers, and a total into a
 * KitchenDocument. Layout choices such as sizes, blocks, header and footer text, copies and
 * rotation come from data.Paper, or from KitchenPaperSettings.None when that is null.
 */
namespace Garvora.Orders.KitchenPaper;

/// <summary>
/// Документы печати кухни: бегунок раздачи и чек подачи курса.
/// Чистые данные → <see cref="KitchenDocument"/>.
/// </summary>
public static partial class KitchenDocs
{
    // ==================== локализация ====================

    public static IReadOnlyDictionary<string, string> Texts(string locale)
    {
        // A null, empty or whitespace locale falls back to English straight away.
        var loc = string.IsNullOrWhiteSpace(locale) ? "en" : locale;
        if (KitchenDocTexts.Kitchen.TryGetValue(loc, out var d)) return d;
        // Second attempt uses the base language: "ru-RU" or "RU_ru" becomes "ru", and "ka_GE"
        // becomes "ka". Anything still unmatched gets the "en" table below.
        if (KitchenDocTexts.Kitchen.TryGetValue(loc.Split('-', '_')[0].ToLowerInvariant(), out var b)) return b;
        return KitchenDocTexts.Kitchen["en"];
    }
    /// <summary>
    /// Replaces each "{key}" with its value, pair by pair in the order given, using ordinal
    /// comparison. For example, ("Course {n}", ("n","2")) gives "Course 2". Placeholders that have
    /// no pair are left in the text.
    /// </summary>
    private static string Fill(string s, params (string K, string V)[] vars)
    {
        foreach (var (k, v) in vars) s = s.Replace("{" + k + "}", v, StringComparison.Ordinal);
        return s;
    }
    /// <summary>
    /// Copies the label words the shared formatting helpers need; each indexer throws if the locale
    /// table lacks the key.
    /// </summary>
    private static KitchenTicketLabels TicketLabels(IReadOnlyDictionary<string, string> L) =>
        new()
        {
            Table = L["table"], Waiter = L["waiter"], Guest = L["guest"],
            Allergens = L["allergens"], Diet = L["diet"], OrderNote = L["orderNote"],
            GuestAllergy = L["guestAllergy"], AllergyContains = L["allergyContains"],
        };
    /// <summary>Текстовая строка печати.</summary>
    private static KitchenPrintLine T(string text, string? align = null, bool bold = false, int? size = null) =>
        new(null, text, align, bold, size);
    /// <summary>
    /// Normalises a line's course to at least 1: null, 0 and 1 all give 1, and 3 gives 3. This
    /// means unset courses group with course 1.
    /// </summary>
    private static int CourseOf(KitchenTicketLine l) => l.Course is > 1 ? (int)l.Course! : 1;

    /// <summary>Группы бегунка по станциям (<c>expoGroups</c>): сначала в порядке <c>stationOrder</c>,
    /// остальные станции — в порядке появления, в конец — «Прочее» (без станции).</summary>
    public static List<(string Station, IReadOnlyList<KitchenExpoLine> Lines)> ExpoGroups(
        IReadOnlyList<KitchenExpoLine> lines, IReadOnlyList<string>? stationOrder = null)
    {
        // A null order list is treated as empty, so every named station is placed in order of
        // first appearance.
        stationOrder ??= [];
        var groups = new Dictionary<string, List<KitchenExpoLine>>(StringComparer.Ordinal);
        var keys = new List<string>();
        foreach (var l in lines)
        {
            // The station name is trimmed, and null or blank becomes "", the bucket printed as
            // "Other". The keys list records the order in which each station first appears.
            var key = (l.Station ?? "").Trim();
            if (!groups.TryGetValue(key, out var g))
            {
                groups[key] = g = [];
                keys.Add(key);
            }
            g.Add(l);
        }
        // Sorts named stations by their position in stationOrder. Unlisted stations get
        // stationOrder.Count plus their appearance index, so they follow every listed one.
        // Example: with order ["Grill","Bar"] and appearance ["Cold","Bar","Grill"], the result is
        // Grill (0), Bar (1), Cold (2). Matching is ordinal against the trimmed keys.
        var names = keys.Where(k => k.Length > 0).ToList();
        var result = names.OrderBy(k =>
        {
            var i = stationOrder.ToList().IndexOf(k);
            return i >= 0 ? i : stationOrder.Count + names.IndexOf(k);
        }).Select(s => (s, SortExpo(groups[s]))).ToList();
        // The station-less bucket is always appended last, whatever stationOrder says.
        if (groups.TryGetValue("", out var other)) result.Add(("", SortExpo(other)));
        return result;
    }
    /// <summary>Внутри станции: курсы по возрастанию, исходный порядок в курсе.</summary>
    private static IReadOnlyList<KitchenExpoLine> SortExpo(List<KitchenExpoLine> lines)
    {
        // Sorts the underlying ticket lines, then maps each one back to its wrapper by reference
        // identity. This needs SortByCourse to return the same line instances, or FindIndex gives
        // -1. Removing each match from the copy means two wrappers sharing one line are both
        // emitted once.
        var sorted = KitchenTicket.SortByCourse(lines.Select(x => x.Line).ToList());
        var copy = lines.ToList();
        var outL = new List<KitchenExpoLine>(lines.Count);
        foreach (var l in sorted)
        {
            var i = copy.FindIndex(x => ReferenceEquals(x.Line, l));
            outL.Add(copy[i]);
            copy.RemoveAt(i);
        }
        return outL;
    }

    // ==================== expo ====================

    /// <summary>Бегунок раздачи — один лист на весь заказ: курсы, стол, гость, «ждёт команды»,
    /// блоки бумаги. Строки группируются по станциям, у каждой — шапка.</summary>
    public static KitchenDocument BuildExpo(KitchenExpoData data)
    {
        // The locale strings and ticket labels are resolved once and reused for every line.
        var t = Texts(data.Locale);
        var labels = TicketLabels(t);
        var paper = data.Paper ?? KitchenPaperSettings.None;
        var lines = new List<KitchenPrintLine>();
        // item sizes the dish title lines, and sub sizes the guest, option and note lines beneath
        // them.
        var (item, sub) = paper.ItemSizes;
        // Header lines are rescaled through paper.HeadSize, starting from their own size or 1 when
        // unset.
        void HeadLine(KitchenPrintLine l) => lines.Add(KitchenPaperSettings.WithSize(l,
            paper.HeadSize(l.Size ?? 1)));
        // Blocks default to on unless the paper settings turn them off; the rush banner below
        // passes false, so it stays off unless enabled.
        bool Block(string id, bool fallback = true) => paper.BlockOn(id, fallback);

        HeadLine(T(t["expoTitle"], "center", true, 2));
        HeadLine(T("#" + data.OrderNumber, "center", true, 2));
        // The rush banner is printed at paper.HeadSize(2), but never smaller than 2.
        if (data.Rush && Block("rush", false))
            lines.Add(T("!!! " + KitchenPaperSettings.RushWord(null, data.Locale) + " !!!", "center", true,
                Math.Max(2, paper.HeadSize(2))));
        // Builds one centered meta line in this order: order type, table, tab, waiter, time. The
        // parts are joined with KitchenTicket.Sep, and the line is skipped when all are empty.
        var meta = new List<string>();
        if (!string.IsNullOrEmpty(data.OrderTypeLabel)) meta.Add(data.OrderTypeLabel!);
        if (!string.IsNullOrEmpty(data.TableName) && Block("table")) meta.Add(t["table"] + ": " + data.TableName);
        if (!string.IsNullOrEmpty(data.TabName)) meta.Add(data.TabName!);
        if (!string.IsNullOrEmpty(data.WaiterName) && Block("waiter")) meta.Add(t["waiter"] + ": " + data.WaiterName);
        var time = Block("time") ? KitchenClock.HhMm(data.PrintedAt) : "";
        if (time.Length > 0) meta.Add(time);
        if (meta.Count > 0) HeadLine(T(string.Join(KitchenTicket.Sep, meta), "center"));
        // Custom header lines come after the meta line and are not run through HeadSize.
        foreach (var h in paper.Header) lines.Add(T(h, "center"));
        lines.Add(KitchenPrintLine.Rule());
        // The order note and the handoff lines each get their own bold block. Each is closed by a
        // rule, but only when it has content.
        var note = KitchenLineFormat.FormatOrderNote(data.OrderNote, t["orderNote"]);
        if (note.Count > 0)
        {
            foreach (var n in note) lines.Add(T(n, bold: true));
            lines.Add(KitchenPrintLine.Rule());
        }
        if (data.HandoffLines is { Count: > 0 })
        {
            foreach (var h in data.HandoffLines) lines.Add(T(h, bold: true));
            lines.Add(KitchenPrintLine.Rule());
        }
        var groups = ExpoGroups(data.Lines, data.StationOrder);
        // Station headers are printed only if at least one line has a named station. In that case
        // the "" group is labelled with the expoOther text; an order with no stations prints no
        // headers at all.
        var multiStation = groups.Any(g => g.Station.Length > 0);
        double total = 0;
        for (var gi = 0; gi < groups.Count; gi++)
        {
            var (station, groupLines) = groups[gi];
            // A one-line feed separates station groups, but not before the first group.
            if (gi > 0) lines.Add(KitchenPrintLine.Feed(1));
            if (multiStation) lines.Add(T("== " + (station.Length > 0 ? station : t["expoOther"]) + " ==", bold: true));
            // A course marker is shown when the group spans several courses, or when the course is
            // above 1. A group that is all course 1 gets no marker, while a group that is all
            // course 2 gets "-- Course 2 --".
            var courses = new HashSet<int>(groupLines.Select(x => CourseOf(x.Line)));
            // Starts at 0, below any CourseOf result, so the first line always goes through the
            // marker check.
            int? course = 0;
            foreach (var kl in groupLines)
            {
                var l = kl.Line;
                var c = CourseOf(l);
                if (c != course)
                {
                    if (courses.Count > 1 || c > 1)
                    {
                        // Adds the "on hold" suffix if any line of this course within this station
                        // group is Held.
                        var held = groupLines.Any(y => CourseOf(y.Line) == c && y.Held) ? " · " + t["held"] : "";
                        lines.Add(T("-- " + Fill(t["course"], ("n", c.ToString(System.Globalization.CultureInfo.InvariantCulture))) + held + " --"));
                    }
                    course = c;
                }
                // NaN quantities count as 0. The total runs across all groups, and Num prints 3.0
                // as "3" and 3.5 as "3.5".
                total += double.IsNaN(l.Qty) ? 0 : l.Qty;
                // A guest number is printed above the dish only when it is present and non-zero.
                if (l.GuestNo is { } g && g != 0)
                    lines.Add(KitchenPaperSettings.WithSize(T($"    {t["guest"]} {g}"), sub));
                lines.Add(KitchenPaperSettings.WithSize(T("[ ] " + KitchenTicket.LineTitle(l), bold: true), item));
                foreach (var o in KitchenLineFormat.FormatLineOptions(l, labels.Allergens, labels.Diet))
                    lines.Add(KitchenPaperSettings.WithSize(T("    " + o), sub));
                if (KitchenLineFormat.FormatLineNote(l.Note) is { } beat)
                    lines.Add(KitchenPaperSettings.WithSize(T("    " + beat, bold: true), sub));
            }
        }
        lines.Add(KitchenPrintLine.Rule());
        lines.Add(T(Fill(t["itemsTotal"], ("n", KitchenJs.Num(total))), "center"));
        foreach (var f in paper.Footer) lines.Add(T(f, "center"));
        // Width is 32 only when data.Width is exactly 32; any other value gives 42.
        return new KitchenDocument(data.Width == 32 ? 32 : 42, lines, true,
            KitchenTicket.CodepageOf(data.Codepage), paper.Copies, paper.Rotate)
        {
            Kind = "kitchen.expo",
        };
    }
}
