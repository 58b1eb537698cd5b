namespace Garvora.Orders.KitchenPaper;

/// <summary>
/// One station's tickets move. A fired ticket isn't edited — it's moved: from → to, a chosen quantity of each
/// line. The source ticket shrinks or is absorbed; the target grows. The core computes BOTH tickets' new states
/// and any kitchen ticket a station prints for the move; the host stores them and runs the moved tickets
/// through its print queue.
///
/// The paper goes out as its own kitchen ticket, tagged "kitchen.move".
/// </summary>
public static class KitchenMove
{
    /// <summary>The part of a moved roster a station runs. A station lists category ids — those
    /// categories' lines go to it; an empty list takes every moved line.</summary>
    public static List<KitchenMovedLine> StationLines(KitchenStation station, IEnumerable<KitchenMovedLine> moves)
    {
        // With categories listed, a line without a category never reaches this station.
        if (station.CategoryIds.Count != 0)
        {
            return moves
                .Where(m => !string.IsNullOrEmpty(m.CategoryId) && station.CategoryIds.Contains(m.CategoryId))
                .ToList();
        }

        return moves.ToList();
    }

    /// <summary>One station's transfer. The source ticket gives up the chosen quantities (never more than it
    /// holds) — whatever's left is the ticket that went out; what it gave up is added to the target's line
    /// under the move's target id.</summary>
    public static (JsMap<KitchenLedgerLine> From, JsMap<KitchenLedgerLine> To, List<KitchenMovedLine> Moved) TransferStationSent(
        JsMap<KitchenLedgerLine> from, JsMap<KitchenLedgerLine> to, IEnumerable<KitchenMovedLine> moves)
    {
        var nextFrom = from.Clone();
        var nextTo = to.Clone();
        var moved = new List<KitchenMovedLine>();
        foreach (var m in moves)
        {
            // Reads the running copy, so a second move from the same source line can only take
            // what earlier moves left.
            nextFrom.TryGetValue(m.FromLineId, out KitchenLedgerLine? line);
            // A NaN quantity counts as zero, and the take is capped at what the source line holds.
            // A missing source line, a zero or a negative quantity gives q <= 0, so the move is
            // skipped.
            var q = Math.Min(double.IsNaN(m.Qty) ? 0d : m.Qty, line?.Q ?? 0);
            if (q <= 0)
            {
                continue;
            }

            // Rounding to three places keeps float residue from leaving a tiny line; 1.0 - 0.7
            // gives 0.3, not 0.30000000000000004.
            var rest = KitchenJs.Round3(line!.Q - q);
            if (rest > 0)
            {
                nextFrom[m.FromLineId] = line with { Q = rest };
            }
            else
            {
                // A source line that is fully given up is removed, not kept at zero.
                nextFrom.Remove(m.FromLineId);
            }

            nextTo.TryGetValue(m.ToLineId, out KitchenLedgerLine? dst);
            // The target line is rebuilt, so the target's earlier name is replaced by the move's
            // name, or by the source line's name when the move gives none.
            nextTo[m.ToLineId] = new KitchenLedgerLine(
                KitchenJs.Round3((dst?.Q ?? 0) + q), m.Name.Length > 0 ? m.Name : line!.Nm);
            // Records the clamped quantity, so the ticket prints what actually moved, not what was
            // asked.
            moved.Add(m with { Qty = q });
        }

        return (nextFrom, nextTo, moved);
    }

    /// <summary>The kitchen ticket's op id: the move's id, on the shared station key — one station's batch.</summary>
    public static string OpId(string sourceOrderId, string moveOpId, string stationId) =>
        $"{sourceOrderId}:mv-{moveOpId}:{KitchenLedger.StationKey(stationId)}";

    private static string OrderLabel(KitchenMoveOrder o, bool table = true)
    {
        if (string.IsNullOrEmpty(o.OrderNumber))
        {
            return o.Label;
        }

        // With the table block off, only "#" and the number show. With no number, the label shows
        // either way.
        return table ? o.Label + " · #" + o.OrderNumber : "#" + o.OrderNumber;
    }

    /// <summary>
    /// The first "{from}" and the first "{to}" both get the same value, so either placeholder works
    /// in either label.
    /// </summary>
    private static string Fill(string text, string v) =>
        KitchenTicket.ReplaceFirst(KitchenTicket.ReplaceFirst(text, "{from}", v), "{to}", v);

    /// <summary>The station's moved-items ticket, from two orders and the lines that moved — sized, ruled,
    /// sectioned per the station's paper; title/labels come filled from the request. Options print
    /// as "  + …".</summary>
    public static KitchenDocument Build(
        string stationName,
        KitchenMoveOrder from,
        KitchenMoveOrder to,
        IReadOnlyList<KitchenMovedLine> moved,
        KitchenMoveLabels labels,
        int? width,
        string codepage,
        string printedAt,
        KitchenPaperSettings? paper = null)
    {
        var p = paper ?? KitchenPaperSettings.None;
        var table = p.BlockOn("table", true);
        var (itemSize, modSize) = p.ItemSizes;
        var lines = new List<KitchenPrintLine>();
        // Header lines are scaled from their own size, taken as 1 when unset.
        void Head(KitchenPrintLine l) => lines.Add(KitchenPaperSettings.WithSize(l, p.HeadSize(l.Size ?? 1)));

        Head(new KitchenPrintLine(Type: null, Text: !string.IsNullOrEmpty(stationName) ? stationName : labels.Kitchen,
            Align: "center", Bold: true, Size: 2));
        Head(new KitchenPrintLine(Type: null, Text: ">>> " + labels.Title + " <<<",
            Align: "center", Bold: true, Size: 2));
        Head(new KitchenPrintLine(Type: null, Text: Fill(labels.From, OrderLabel(from, table)),
            Align: "center", Bold: true));
        Head(new KitchenPrintLine(Type: null, Text: Fill(labels.To, OrderLabel(to, table)),
            Align: "center", Bold: true, Size: 2));
        // The time line is left out when the block is off or the time text comes back empty.
        var timeText = p.BlockOn("time", true) ? KitchenClock.HhMm(printedAt) : "";
        if (timeText.Length > 0)
        {
            Head(new KitchenPrintLine(Type: null, Text: timeText, Align: "center"));
        }

        foreach (var h in p.Header)
        {
            lines.Add(new KitchenPrintLine(Type: null, Text: h, Align: "center"));
        }

        lines.Add(KitchenPrintLine.Rule());
        for (var i = 0; i < moved.Count; i++)
        {
            // A feed goes between items, never before the first one.
            if (i > 0)
            {
                lines.Add(KitchenPrintLine.Feed());
            }
            lines.Add(KitchenPaperSettings.WithSize(
                new KitchenPrintLine(Type: null, Text: KitchenJs.Num(moved[i].Qty) + "x " + moved[i].Name, Bold: true),
                itemSize));
            foreach (var o in moved[i].Options ?? [])
            {
                // Empty option texts are not printed.
                if (!string.IsNullOrEmpty(o))
                {
                    lines.Add(KitchenPaperSettings.WithSize(
                        new KitchenPrintLine(Type: null, Text: "  + " + o),
                        modSize));
                }
            }
        }
        lines.Add(KitchenPrintLine.Rule());
        foreach (var f in p.Footer)
        {
            lines.Add(new KitchenPrintLine(Type: null, Text: f, Align: "center"));
        }

        // Any width other than 32, null included, prints at 42.
        return new KitchenDocument(width == 32 ? 32 : 42, lines, /*CutAfter*/ true, KitchenTicket.CodepageOf(codepage), p.Copies, p.Rotate)
        {
            Kind = "kitchen.move",
        };
    }

    /// <summary>
    /// Plan a move through the same door prints take: per station, peek the two tickets' shown state and take
    /// both next attempt numbers; per station, rebuild both states (the shrunk source and the grown target).
    /// The caller stores both tickets' marks, the claims, and prints the moves belonging here
    /// (<see cref="KitchenStationPrinter.Source"/> "pos").
    /// </summary>
    public static KitchenMovePlan Plan(
        KitchenMoveOrder from,
        KitchenMoveOrder to,
        IReadOnlyList<KitchenMovedLine> moves,
        string moveOpId,
        string screenId,
        bool sourceAbsorbed,
        KitchenMoveLabels labels,
        string at,
        IReadOnlyList<KitchenStation> stations,
        IReadOnlyList<KitchenStationPrinter> printers,
        string locationId,
        KitchenPrintLedger ledger,
        long nowMs,
        KitchenPaperSettings? paper = null)
    {
        // The plan's own copy — the host's ledger isn't touched.
        var nextLedger = ledger.Clone();
        var marks = new List<KitchenMovePlan.Mark>();
        var claims = new List<KitchenMovePlan.Claim>();
        var prints = new List<KitchenMovePlan.Print>();
        foreach (var station in stations)
        {
            var lines = StationLines(station, moves);
            if (lines.Count == 0)
            {
                continue;
            }

            var (n, printedFrom) = KitchenLedger.StationSent(from.OrderId, station.Id, from.KitchenPrints, nextLedger, nowMs);
            var (nt, printedTo) = KitchenLedger.StationSent(to.OrderId, station.Id, to.KitchenPrints, nextLedger, nowMs);
            var (nextFrom, nextTo, stationMoved) = TransferStationSent(printedFrom, printedTo, lines);
            // Nothing moved for this station means no mark, claim or ticket for it.
            if (stationMoved.Count == 0)
            {
                continue;
            }

            var key = KitchenLedger.StationKey(station.Id);
            // Both sides' claim ids start with the source order id and differ only by the side
            // suffix. The base number is 0 when the order has no entry for the station.
            KitchenPrintClaimOp ClaimOf(KitchenMoveOrder o, string side, JsMap<KitchenLedgerLine> next) => new(
                key,
                $"{from.OrderId}:mv-{moveOpId}:{side}",
                KitchenLedger.CanonEntry(o.KitchenPrints, station.Id)?.N ?? 0,
                screenId,
                at,
                KitchenLedger.ClaimLinesOf(next));

            // An absorbed source gets no mark or claim; only the target side is recorded.
            if (!sourceAbsorbed)
            {
                var mFrom = new KitchenMovePlan.Mark(from.OrderId, station.Id, nextFrom, n + 1);
                marks.Add(mFrom);
                // Keeps the plan's ledger copy in step with the marks it returns.
                Apply(nextLedger, mFrom, nowMs);
                claims.Add(new KitchenMovePlan.Claim(from.OrderId, ClaimOf(from, "from", nextFrom)));
            }

            var mTo = new KitchenMovePlan.Mark(to.OrderId, station.Id, nextTo, nt + 1);
            marks.Add(mTo);
            Apply(nextLedger, mTo, nowMs);
            claims.Add(new KitchenMovePlan.Claim(to.OrderId, ClaimOf(to, "to", nextTo)));

            var printer = KitchenStations.FindPrinter(printers, station.Id, locationId, nowMs);
            // Only a printer driven locally ("pos") gets a document; with no printer found, or any
            // other source, the station still gets its marks and claims.
            if (printer?.Source == "pos")
            {
                var doc = Build(
                    station.Name, from, to, stationMoved,
                    labels, printer.Width, printer.Codepage, at, paper);
                prints.Add(new KitchenMovePlan.Print(
                    station.Id,
                    OpId(from.OrderId, moveOpId, station.Id),
                    printer.DeviceId.Length > 0 ? printer.DeviceId : null,
                    printer.BackupDeviceId.Length > 0 ? printer.BackupDeviceId : null,
                    doc));
            }
        }

        return new KitchenMovePlan(marks, claims, prints);
    }

    /// <summary>Fold one move's mark into a ledger. Marks and claims are two sides of one plan: this is the
    /// in-memory half.</summary>
    public static void Apply(KitchenPrintLedger ledger, KitchenMovePlan.Mark m, long nowMs) =>
        KitchenLedger.MarkPrinted(ledger, m.OrderId, m.StationId, m.Lines, m.N, nowMs);
}

/// <summary>A move's plan — its transfers, their next attempt numbers, their claims and prints.</summary>
/// <param name="Marks">Each one's ticket's new shown state and attempt number.</param>
/// <param name="Claims">What each ticket now shows.</param>
/// <param name="Prints">The moves belonging here.</param>
public sealed record KitchenMovePlan(
    IReadOnlyList<KitchenMovePlan.Mark> Marks,
    IReadOnlyList<KitchenMovePlan.Claim> Claims,
    IReadOnlyList<KitchenMovePlan.Print> Prints)
{
    /// <summary>One station's transfer at plan time.</summary>
    /// <param name="Lines">The ticket's shown levels after the move.</param>
    /// <param name="N">The next attempt number, >= 1.</param>
    public sealed record Mark(string OrderId, string StationId, JsMap<KitchenLedgerLine> Lines, int N);

    /// <summary>A station's kitchen claim op for one order.</summary>
    public sealed record Claim(string OrderId, KitchenPrintClaimOp Op);

    /// <summary>One output to send for a station.</summary>
    public sealed record Print(
        string StationId,
        string OpId,
        string? DeviceId,
        string? BackupDeviceId,
        KitchenDocument Doc);
}
