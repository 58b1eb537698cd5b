using System.Text.RegularExpressions;

namespace Garvora.Orders.KitchenPaper;

/// <summary>
/// Shapes kitchen and bar tickets, ready to serialize as a ticket document.
/// Everything that decides WHAT is printed — sorting, the also-in-order footer,
/// the totals, the headlines — lives in this class, so the venue paper and the
/// POS screen agree.
/// </summary>
public static class KitchenTicket
{
    public const string KitchenPrinterRole = "kitchen_printer";
    public const string ReceiptPrinterRole = "receipt_printer";
    public const string PosReceiptStationId = "pos-receipt";
    public const int AlsoInOrderMax = 12;

    internal static string Sep => "  ·  ";

    /// <summary>
    /// If the label cleans to empty, the English word prints instead.
    /// </summary>
    static string VoidLabel(KitchenTicketLabels l) => KitchenLineFormat.Clean(l.Void) is { Length: > 0 } v ? v : "VOID";
    static string ReprintLabel(KitchenTicketLabels l) => KitchenLineFormat.Clean(l.Reprint) is { Length: > 0 } r ? r : "REPRINT";
    public static string PrepLabel(KitchenTicketLabels l) => KitchenLineFormat.Clean(l.Prep) is { Length: > 0 } p ? p : "PREP AHEAD";

    /// <summary>A line's title: the change marker ("+" more, "-" void) and the formatted name.</summary>
    public static string LineTitle(KitchenTicketLine l)
    {
        var name = KitchenLineFormat.FormatLineName(l.Name, l.Qty);
        // Only "more" and "void" get a marker. Any other change value prints the bare name.
        return l.Change switch { "more" => "+" + name, "void" => "-" + name, _ => name };
    }

    /// <summary>True when the ticket carries only cancelled lines (a pure void ticket).</summary>
    public static bool IsVoidOnly(KitchenTicketData d) => d.Lines.Count == 0 && (d.Voids?.Count ?? 0) > 0;
    /// <summary>True when every ordered line is a mid-service prep-ahead line.</summary>
    public static bool IsPrepOnly(KitchenTicketData d) => d.Lines.Count > 0 && d.Lines.All(l => l.Prep) && (d.Voids?.Count ?? 0) == 0;

    /// <summary>The kind banner text and whether it prints enlarged.</summary>
    static (string Text, bool Big) KindTitle(KitchenTicketData d)
    {
        var L = d.Labels;
        // The precedence is reprint, void-only, prep-only, addition, then plain. ChangesHeadline
        // repeats this order so screen and paper name the same kind.
        if (d.Reprint) return ("*** " + ReprintLabel(L) + " ***", true);
        if (IsVoidOnly(d)) return ("XXX " + VoidLabel(L) + " XXX", true);
        if (IsPrepOnly(d)) return (">>> " + PrepLabel(L) + " <<<", true);
        // Only the second and later sends are additions. A BatchNo of 1 or less gets the plain
        // ticket label.
        if (d.BatchNo > 1) return ($">>> {L.Addition} #{d.BatchNo} <<<", true);
        return (L.Ticket, false);
    }

    /// <summary>
    /// A send-to-kitchen ticket's whole label, structured: the kind (what
    /// changed), the context (table·waiter·time), and the two caller strings
    /// composed the same way — so the venue paper and the POS screen agree.
    /// </summary>
    public static (string Kind, string Context, string Line) ChangesHeadline(KitchenTicketData d)
        => ChangesHeadline(d, d.Paper);

    /// <summary>
    /// As above with the venue's kitchen-paper settings directly: a cashier
    /// prints on screen with the SAME settings the paper ticket gets, without a
    /// per-order paper copy on the command.
    /// </summary>
    public static (string Kind, string Context, string Line) ChangesHeadline(KitchenTicketData d, KitchenPaperSettings? paper)
    {
        var p = paper ?? KitchenPaperSettings.None;
        var L = d.Labels;
        string kind;
        if (d.Reprint) kind = ReprintLabel(L);
        else if (IsVoidOnly(d)) kind = VoidLabel(L);
        else if (IsPrepOnly(d)) kind = PrepLabel(L);
        else if (d.BatchNo > 1) kind = L.Addition + " #" + d.BatchNo;
        else kind = KitchenLineFormat.Clean(L.ChangesOrder) is { Length: > 0 } co ? co : "ORDER";

        // Blank parts are dropped so no stray separators appear. The table needs a name, and a
        // waiter name that cleans to empty vanishes.
        var parts = new[]
        {
            !string.IsNullOrEmpty(d.TableName) && p.BlockOn("table", true) ? L.Table + " " + d.TableName : "",
            p.BlockOn("waiter", true) ? KitchenLineFormat.Clean(d.WaiterName) : "",
            p.BlockOn("time", true) ? KitchenClock.HhMm(d.PrintedAt) : "",
        }.Where(s => s.Length > 0).ToList();
        // The screen context joins with a single-spaced " · ", while the paper head lines use Sep,
        // which has two spaces each side.
        var context = string.Join(" · ", parts);
        // For example, kind "ORDER" with context "Table 5 · 19:30" gives "ORDER · Table 5 ·
        // 19:30". With no context, the result is the kind alone.
        return (kind, context, context.Length > 0 ? kind + " · " + context : kind);
    }

    /// <summary>
    /// Courses kitchen out the way they leave on a plate: stable by course
    /// number, 1 → n, default course 1 for unset/invalid values; lines with
    /// equal course keep their relative order. Returns the input when already
    /// ordered, so serving through the same builder costs a single pass.
    /// </summary>
    public static IReadOnlyList<KitchenTicketLine> SortByCourse(IReadOnlyList<KitchenTicketLine> lines)
    {
        // Null, zero, negative and 1 all count as course 1. Lines with courses 2, null, 1 come out
        // as null, 1, 2.
        static int C(KitchenTicketLine l) => l.Course is > 1 and var c ? c : 1;
        // Only a descent between neighbours forces a sort. An already ordered list is returned as
        // the same instance, with no copy.
        for (var i = 1; i < lines.Count; i++)
            if (C(lines[i]) < C(lines[i - 1]))
                return [.. lines
                    .Select((l, idx) => (l, idx))
                    .OrderBy(x => C(x.l))
                    .ThenBy(x => x.idx)
                    .Select(x => x.l)];
        return lines;
    }

    /// <summary>
    /// "Also in order" for a station's ticket: the order's lines whose category
    /// belongs to this station are left out, and so are lines with no category;
    /// the rest are grouped by product, each named with the OTHER station that
    /// claims its category. A station with no categories at all keeps its footer
    /// empty. Cancelled and qty-0 lines are never shown.
    /// </summary>
    /// <param name="lines">
    /// Source lines carry the category the POS printed each row under, so the footer
    /// can point at the station that actually produces the row.
    /// </param>
    public static List<KitchenAlsoLine> AlsoInOrderLines(
        IEnumerable<AlsoSource> lines, KitchenStation station, IReadOnlyList<KitchenStation> stations)
    {
        var empty = new List<KitchenAlsoLine>();
        // Without this guard, every categorised line would count as another station's and fill the
        // footer.
        if (station.CategoryIds.Count == 0) return empty;
        var mine = new HashSet<string>(station.CategoryIds, StringComparer.Ordinal);
        return GroupAlsoInOrder(lines
            .Where(l => !string.IsNullOrEmpty(l.CategoryId) && !mine.Contains(l.CategoryId!))
            .Select(l => (l.Name, l.Qty, AlsoInOrderStationName(l.CategoryId, station.Id, stations),
                          l.Cancelled)));
    }

    /// <summary>
    /// The station whose category list holds <paramref name="categoryId"/> (never
    /// this very station) — the name an "also in order" row travels under; ""
    /// when no category is given.
    /// </summary>
    public static string AlsoInOrderStationName(string? categoryId, string ownStationId, IReadOnlyList<KitchenStation> stations)
    {
        if (string.IsNullOrEmpty(categoryId)) return "";
        // The first station in list order wins when several claim the category, and the ticket's
        // own station is never picked. If nothing claims the category, the result is "", and
        // grouping turns that into a null station.
        var claim = stations.FirstOrDefault(s => s.Id != ownStationId && s.CategoryIds.Count > 0
            && s.CategoryIds.Contains(categoryId!));
        return KitchenLineFormat.Clean(claim?.Name);
    }

    /// <summary>
    /// Group order-in-progress lines by product (and station, so two stations'
    /// rows of one name stay two lines): cancelled, empty or qty-0 entries
    /// dropped.
    /// </summary>
    public static List<KitchenAlsoLine> GroupAlsoInOrder(IEnumerable<(string Name, double Qty, string? Station, bool Cancelled)> lines)
    {
        var order = new List<string>();
        var byKey = new Dictionary<string, KitchenAlsoLine>(StringComparer.Ordinal);
        foreach (var l in lines)
        {
            // NaN must become 0 here because NaN <= 0 is false, so a NaN quantity would otherwise
            // pass the filter below and be summed in.
            var qty = double.IsNaN(l.Qty) ? 0 : l.Qty;
            var name = KitchenLineFormat.Clean(l.Name);
            // Cancelled rows, non-positive quantities, and names that clean to empty are never
            // counted.
            if (l.Cancelled || qty <= 0 || name.Length == 0) continue;
            var station = KitchenLineFormat.Clean(l.Station);
            // The NUL separator keeps name and station apart in the key, so the same product under
            // two stations stays two rows. A null station and an empty one share a key.
            var key = name + "\0" + station;
            if (byKey.TryGetValue(key, out var cur)) byKey[key] = cur with { Qty = cur.Qty + qty };
            else { byKey[key] = new KitchenAlsoLine(name, qty, station.Length > 0 ? station : null); order.Add(key); }
        }
        // Rows come back in first-seen order from the order list, not the dictionary. For example,
        // Soup 1 (Bar), Fries 2, Soup 2 (Bar) gives Soup ×3 (Bar), then Fries ×2.
        return order.Select(k => byKey[k]).ToList();
    }

    /// <summary>
    /// The "also in order" footer as printed: " ×&lt;qty&gt;" suffix, " (station)"
    /// when a station is known, capped at AlsoInOrderMax rows with a "…+N" tail.
    /// </summary>
    public static List<string> FormatAlsoInOrder(IReadOnlyList<KitchenAlsoLine>? rows)
    {
        if (rows is null || rows.Count == 0) return new List<string>();
        var lines = rows.Take(AlsoInOrderMax)
            .Select(r => r.Name + " ×" + KitchenJs.Num(r.Qty) + ((r.Station is { Length: > 0 } s) ? " (" + s + ")" : ""))
            .ToList();
        // For example, 15 rows print the first 12 plus "…+3".
        if (rows.Count > AlsoInOrderMax) lines.Add($"…+{rows.Count - AlsoInOrderMax}");
        return lines;
    }

    static KitchenPrintLine T(string? text, string? align = null, bool bold = false, int? size = null)
        => new(null, text, align, bold, size);

    /// <summary>
    /// Build the kitchen-ticket document: the headline block (sized by the venue's
    /// head size), the venue's header lines, the guest allergy block, the order note
    /// and handoff lines, the course-sorted lines and the voids (sized by the venue's
    /// item sizes), the also-in-order footer, the items total and the venue's footer
    /// lines, with copies and rotation carried on the document.
    /// </summary>
    public static KitchenDocument Build(KitchenTicketData data)
    {
        // Any width other than 32 falls back to 42.
        var width = data.Width is 32 ? 32 : 42;
        var lines = new List<KitchenPrintLine>();
        var L = data.Labels;
        var locale = string.IsNullOrEmpty(data.Locale) ? "en" : data.Locale;
        var guest = KitchenAllergy.Normalize(data.GuestAllergy);
        var mode = string.IsNullOrEmpty(data.DishAllergensMode) ? "always" : data.DishAllergensMode;
        var headParts = new List<string>();
        var paper = data.Paper ?? KitchenPaperSettings.None;

        var (headSize, itemSize) = paper.ItemSizes;
        // The rush block falls back to on, except under a changes headline, where it falls back to
        // off.
        var rush = data.Rush && Block("rush", data.Headline != "changes");
        // Guest count is off unless the venue turns the block on, and it is skipped for a null or
        // non-positive count.
        var guestsText = Block("guests", false) && data.GuestCount is > 0
            ? KitchenPaperSettings.GuestsText(L.Guests, locale, data.GuestCount.Value)
            : "";

        // Send-batch: the changes headline, then rush, the context and the due time.
        if (data.Headline == "changes")
        {
            var (kind, context, _) = ChangesHeadline(data, paper);
            HeadFirst(T(kind, "center", true, 2));
            // The rush banner bypasses HeadFirst. RushBanner sizes itself, never below 2.
            if (rush) lines.Add(RushBanner());
            if (context.Length > 0) HeadFirst(T(context, "center", true));
            if (!string.IsNullOrEmpty(data.DueLabel)) HeadFirst(T(data.DueLabel, "center", true, 2));
            // The order number is always present, so the changes headline always prints this line.
            // The other branch has to check for an empty list.
            headParts.Add("#" + data.OrderNumber);
            if (!string.IsNullOrEmpty(data.OrderTypeLabel) && Block("orderType")) headParts.Add(data.OrderTypeLabel);
            if (!string.IsNullOrEmpty(data.TabName)) headParts.Add(data.TabName!);
            if (guestsText.Length > 0) headParts.Add(guestsText);
            HeadFirst(T(string.Join(Sep, headParts), "center"));
        }
        else
        {
            HeadFirst(T(!string.IsNullOrEmpty(data.StationName) ? data.StationName : L.Kitchen, "center", true, 2));
            HeadFirst(T("#" + data.OrderNumber, "center", true, 2));
            if (rush) lines.Add(RushBanner());
            var (kind, big) = KindTitle(data);
            // Void-only, reprint and prep-only banners print at size 2. An addition banner is bold
            // only, and the plain ticket label is neither. KindTitle's Big flag alone can't tell
            // these apart.
            if (IsVoidOnly(data) || data.Reprint || IsPrepOnly(data)) HeadFirst(T(kind, "center", true, 2));
            else if (big) HeadFirst(T(kind, "center", true));
            else HeadFirst(T(kind, "center"));
            if (!string.IsNullOrEmpty(data.DueLabel)) HeadFirst(T(data.DueLabel, "center", true, 2));
            if (!string.IsNullOrEmpty(data.OrderTypeLabel) && Block("orderType")) headParts.Add(data.OrderTypeLabel);
            if (!string.IsNullOrEmpty(data.TableName) && Block("table")) headParts.Add(L.Table + ": " + data.TableName);
            if (!string.IsNullOrEmpty(data.TabName)) headParts.Add(data.TabName!);
            if (!string.IsNullOrEmpty(data.WaiterName) && Block("waiter")) headParts.Add(L.Waiter + ": " + data.WaiterName);
            if (guestsText.Length > 0) headParts.Add(guestsText);
            var time = Block("time") ? KitchenClock.HhMm(data.PrintedAt) : "";
            if (time.Length > 0) headParts.Add(time);
            if (headParts.Count > 0) HeadFirst(T(string.Join(Sep, headParts), "center"));
        }
        foreach (var header in paper.Header)
            lines.Add(T(header, "center"));

        lines.Add(KitchenPrintLine.Rule());

        // Order-level allergens, framed by "!" rules.
        var blockLines = KitchenAllergy.BlockLines(guest, L, locale);
        // The allergy block prints only when the guest has allergies. Its first line is centred
        // and the rest are left-aligned.
        if (blockLines.Count > 0)
        {
            lines.Add(KitchenPrintLine.Rule("!"));
            for (var b = 0; b < blockLines.Count; b++)
                lines.Add(T(blockLines[b], b == 0 ? "center" : "left", true, 2));
            lines.Add(KitchenPrintLine.Rule("!"));
        }
        var orderNote = KitchenLineFormat.FormatOrderNote(data.OrderNote, L.OrderNote);
        if (orderNote.Count > 0)
        {
            foreach (var n in orderNote) lines.Add(T(n, bold: true));
            lines.Add(KitchenPrintLine.Rule());
        }
        if (data.HandoffLines is { Count: > 0 })
        {
            foreach (var h in data.HandoffLines) lines.Add(T(h, bold: true));
            lines.Add(KitchenPrintLine.Rule());
        }

        var itemsTotal = 0.0;
        var sorted = SortByCourse(data.Lines);
        for (var i = 0; i < sorted.Count; i++)
        {
            var line = sorted[i];
            // Feeds go between items, never before the first one.
            if (i > 0) lines.Add(KitchenPrintLine.Feed());
            // The total counts quantities, not lines, with NaN counted as 0.
            itemsTotal += double.IsNaN(line.Qty) ? 0 : line.Qty;
            var (ln, mods) = KitchenAllergy.LineForPrint(line, guest, mode, locale, true, L);
            // Guest, course and prep-ahead ride above the product line.
            var due = new List<string>();
            // A guest number of 0 means no guest and prints nothing.
            if (ln.GuestNo is { } gn && gn != 0) due.Add($"{L.Guest} {gn}");
            if (ln.Course is > 1) due.Add($"{L.Course} {ln.Course}");
            if (ln.Prep) due.Add(PrepLabel(L));
            if (due.Count > 0) lines.Add(Sized(T(string.Join(Sep, due)), itemSize));
            lines.Add(Sized(T(LineTitle(ln), bold: true), headSize));
            var tag = KitchenAllergy.ContainsText(mods, L, locale);
            if (tag.Length > 0) lines.Add(Sized(T("  " + tag, bold: true), itemSize));
            foreach (var m in KitchenLineFormat.FormatLineOptions(ln, L.Allergens, L.Diet))
                lines.Add(Sized(T("  " + m), itemSize));
            if (KitchenLineFormat.FormatLineNote(ln.Note) is { } note)
                lines.Add(Sized(T("  " + note, bold: true), itemSize));
        }

        var voids = data.Voids ?? Array.Empty<KitchenTicketLine>();
        if (voids.Count > 0)
        {
            // The VOID divider only separates voids from ordered lines. On a void-only ticket, the
            // kind banner already says VOID.
            if (data.Lines.Count > 0)
            {
                lines.Add(KitchenPrintLine.Rule());
                lines.Add(T("XXX " + VoidLabel(L) + " XXX", "center", true));
            }
            for (var vi = 0; vi < voids.Count; vi++)
            {
                // A feed before each cancelled line, except the first one of a void-only ticket.
                if (vi > 0 || data.Lines.Count > 0) lines.Add(KitchenPrintLine.Feed());
                var (vl, _) = KitchenAllergy.LineForPrint(voids[vi], guest, mode, locale, false, L);
                // Every cancelled line prints with the "-" marker, whatever change it carried.
                lines.Add(Sized(T(LineTitle(vl with { Change = "void" }), bold: true), headSize));
                foreach (var m in KitchenLineFormat.FormatLineOptions(vl, L.Allergens, L.Diet))
                    lines.Add(Sized(T("  " + m), itemSize));
            }
        }

        // The also-in-order footer only when this ticket carries additions.
        var alsoInOrder = data.Lines.Count > 0 && Block("otherStations")
            ? FormatAlsoInOrder(data.AlsoInOrder)
            : new List<string>();
        if (alsoInOrder.Count > 0)
        {
            lines.Add(KitchenPrintLine.Rule());
            lines.Add(T((string.IsNullOrEmpty(L.AlsoInOrder) ? "Also in order" : L.AlsoInOrder) + ":"));
            foreach (var row in alsoInOrder) lines.Add(T("  " + row));
        }

        lines.Add(KitchenPrintLine.Rule());
        // Voids alone have no new kitchen work: total count only when this
        // ticket actually carried additions.
        if (data.Lines.Count > 0) lines.Add(T(ReplaceFirst(L.ItemsTotal, "{n}", KitchenJs.Num(itemsTotal)), "center"));
        foreach (var f in paper.Footer) lines.Add(T(f, "center"));

        return new KitchenDocument(width, lines, true, CodepageOf(data.Codepage), paper.Copies, paper.Rotate)
        {
            Kind = KitchenPaperKinds.Of(data),
        };

        static KitchenPrintLine Sized(KitchenPrintLine l, int size) => KitchenPaperSettings.WithSize(l, size);
        // Each head line is rescaled by the venue head size from its own size, with 1 when unset.
        void HeadFirst(KitchenPrintLine l) => lines.Add(KitchenPaperSettings.WithSize(l, paper.HeadSize(l.Size ?? 1)));
        bool Block(string id, bool fallback = true) => paper.BlockOn(id, fallback);
        KitchenPrintLine RushBanner()
            => T("!!! " + KitchenPaperSettings.RushWord(L.Rush, locale) + " !!!", "center", true, Math.Max(2, paper.HeadSize(2)));
    }

    /// <summary>No codepage label for an unset or utf8 codepage.</summary>
    internal static string? CodepageOf(string? cp) => string.IsNullOrEmpty(cp) || cp == "utf8" ? null : cp;

    internal static string ReplaceFirst(string s, string what, string with)
    {
        var i = s.IndexOf(what, StringComparison.Ordinal);
        // An empty search string is found at 0, so the replacement is prepended.
        return i < 0 ? s : s[..i] + with + s[(i + what.Length)..];
    }

    /// <summary>
    /// The original ticket's printable lines: no-print, cancelled and qty-0 lines
    /// dropped, change markers and no-print flags cleared.
    /// </summary>
    public static List<KitchenTicketLine> ReprintLines(IEnumerable<KitchenTicketLine> lines)
        => lines
            .Where(l => !l.NoPrint && !l.Cancelled && (double.IsNaN(l.Qty) ? 0 : l.Qty) > 0)
            .Select(l => l with { Change = null, NoPrint = false })
            .ToList();

    /// <summary>A reprint station's ticket, marked "*** REPRINT ***" — null when
    /// the original held nothing printable.</summary>
    public static KitchenDocument? BuildReprint(KitchenTicketData ticket, IEnumerable<KitchenTicketLine> lines)
    {
        var src = ReprintLines(lines);
        // BatchNo 1 and null Voids keep the reprint to the original's printable lines. Reprint
        // then wins the banner precedence anyway.
        return src.Count == 0 ? null : Build(ticket with { Lines = src, BatchNo = 1, Reprint = true, Voids = null });
    }

    /// <summary>Stable reprint signature: same {orderId, reprintN, stationId} → same op.</summary>
    public static string ReprintOpId(string orderId, int n, string stationId) => $"{orderId}:reprint-{n}:{stationId}";

    /// <summary>
    /// A lightweight view of an order line for "also in order" — name, qty, the
    /// cancelled flag, and the category that line is printed under so the footer
    /// can point each row at the station that actually produces it.
    /// </summary>
    public sealed record AlsoSource(string Name, double Qty, string? CategoryId = null, bool Cancelled = false);
}
