/*
 * Builds receipt-printer documents for cash movements (pay-ins and pay-outs) and for X and Z cash
 * reports. Movement and CashReport each assemble a header of seller lines, a title and identifying
 * lines, then pair it with label/value rows from MovementRows or ReportRows. Document lays these
 * out as a centred title, a subtitle block, rules and two-column rows. Decorated then applies the
 * shared paper post-process when decoration settings are given. Every amount goes through Money,
 * and all label text comes from the caller's label objects.
 */
using System.Globalization;
using Garvora.Orders.Bill;

namespace Garvora.Pos.Money;

public static class CashSlips
{
    public const int DefaultWidth = 42;
    public const string SignLine = "________________";

    /// <summary>
    /// Formats with the invariant culture, with no decimals for zero-decimal currencies and two
    /// otherwise: 12.5 becomes "12.50" plus a space and the symbol, and 1234.6 becomes "1235". Trim
    /// removes the trailing space when the symbol is empty.
    /// </summary>
    public static string Money(double n, string currency) =>
        ((BillMoney.IsZeroDecimal(currency)
            ? n.ToString("0", CultureInfo.InvariantCulture)
            : n.ToString("0.00", CultureInfo.InvariantCulture)) + " " + BillMoney.Symbol(currency)).Trim();

    /// <summary>
    /// Returns rows in a fixed print order, and skips each optional row when its source text is
    /// blank.
    /// </summary>
    public static IReadOnlyList<SlipRow> MovementRows(
        CashMovement m, MovementSlipLabels l, string currency, string cashierName, string dateText)
    {
        var rows = new List<SlipRow>();
        if (!string.IsNullOrWhiteSpace(dateText)) rows.Add(new SlipRow(l.Date, dateText));
        // Prints the translated type name only when the type is recognised and has a label;
        // otherwise it prints the raw type string.
        rows.Add(new SlipRow(l.Type,
            CashMovementTypes.Of(m.Type) is { } t && l.TypeNames.TryGetValue(t, out var tn) ? tn : m.Type));
        if (m.Category is { Length: > 0 } cat)
            rows.Add(new SlipRow(l.Category, l.CategoryNames.TryGetValue(cat, out var cn) ? cn : cat));
        if (m.Counterparty?.Name is { } cp && !string.IsNullOrWhiteSpace(cp))
            rows.Add(new SlipRow(l.Counterparty, cp));
        // invoice/waybill number
        if (!string.IsNullOrWhiteSpace(m.DocNumber))
            rows.Add(new SlipRow(m.Category == "bank_deposit" ? l.DepositDoc : l.SupplierDoc, m.DocNumber!));
        // A reason that contains '#' is not printed.
        if (!string.IsNullOrWhiteSpace(m.Reason) && !m.Reason.Contains('#'))
            rows.Add(new SlipRow(l.Comment, m.Reason!));
        if (!string.IsNullOrWhiteSpace(cashierName)) rows.Add(new SlipRow(l.Cashier, cashierName));
        // The bold amount row and the giver's signature line are added for every movement.
        rows.Add(new SlipRow(l.Amount, Money(m.Amount, currency), Bold: true));
        rows.Add(new SlipRow(l.SignGave, SignLine));
        // A receiver signature line appears only when the slip names a counterparty or carries a
        // document number.
        if (!string.IsNullOrWhiteSpace(m.Counterparty?.Name) || !string.IsNullOrWhiteSpace(m.DocNumber))
            rows.Add(new SlipRow(l.SignGot, SignLine));
        return rows;
    }

    /// <summary>
    /// The header is made of the non-blank seller lines, then the slip title, then "#" followed by
    /// the movement id.
    /// </summary>
    public static PrintDocument Movement(
        string locationName, CashMovement m, MovementSlipLabels l, string currency,
        string cashierName, string dateText, IReadOnlyList<string>? sellerLines = null,
        int width = DefaultWidth, PrintDocApplied? ap = null)
    {
        var header = new List<string>();
        header.AddRange((sellerLines ?? Array.Empty<string>()).Where(s => !string.IsNullOrWhiteSpace(s)));
        header.Add(l.Title);
        header.Add("#" + m.Id);
        return Decorated(Document(locationName, header, MovementRows(m, l, currency, cashierName, dateText), width), ap);
    }

    /// <summary>
    /// Only "pay_in" maps to the cash-in document; any other value, including an unknown one, maps
    /// to cash-out.
    /// </summary>
    public static string MovementPrintDoc(string type) => type == "pay_in" ? "money.cash-in" : "money.cash-out";

    public static string ReportPrintDoc(bool z) => z ? "money.z-report" : "money.x-report";

    /// <summary>
    /// When no decoration settings are passed, the document is returned unchanged.
    /// </summary>
    static PrintDocument Decorated(PrintDocument doc, PrintDocApplied? ap)
    {
        // paper and code decorations via the one shared post-process, without code variables
        return ap is not null ? PrintDocPaper.Decorate(doc, ap, true, null) : doc;
    }

    public static IReadOnlyList<SlipRow> ReportRows(CashReport r, CashReportPrintLabels l, string currency)
    {
        // Only cash sales and gross sales go through Sfm, so a blind report hides those two while
        // still showing the float and card totals.
        var rows = new List<SlipRow>
        {
            new(l.OpeningFloat, Sfl(r.OpeningFloat)),
            new($"{l.SalesCash} ({r.Cash.Count})", Sfm(r.Cash.Total)),
            new($"{l.SalesCard} ({r.Card.Count})", Sfl(r.Card.Total))
        };
        // Adds one card row per terminal, in the dictionary's enumeration order, below the overall
        // card total.
        foreach (var (tk, ta) in r.CardByTerminal)
            rows.Add(new SlipRow($"{l.SalesCard} · {tk} ({ta.Count})", Sfl(ta.Total)));
        if (r.Other.Count > 0) rows.Add(new SlipRow($"{l.SalesOther} ({r.Other.Count})", Sfl(r.Other.Total)));
        rows.Add(new SlipRow($"{l.GrossSales} ({r.OrdersCount})", Sfm(r.GrossSales), Bold: true));
        if (r.Tips is { Total: > 0 } tp) rows.Add(new SlipRow($"{l.Tips} ({tp.Count})", Sfl(tp.Total)));
        // The tax and net-sales rows appear together, and only when the report has tax and
        // CashShiftMath yields a net figure.
        if (r.Tax is { } tx && CashShiftMath.NetSales(r) is { } net)
        {
            rows.Add(new SlipRow($"{l.AddOnTax} ({tx.Count})", Sfl(tx.Total)));
            rows.Add(new SlipRow(l.NetSales, Sfl(net), Bold: true));
        }
        if (r.Companion is { Total: > 0 } cp) rows.Add(new SlipRow($"{l.CompanionFees} ({cp.Count})", Sfl(cp.Total)));
        if (r.ServiceCharge is { Total: > 0 } sc) rows.Add(new SlipRow($"{l.ServiceCharge} ({sc.Count})", Sfl(sc.Total)));
        // Rounding and donation rows come from CashRoundingReport and use the same money
        // formatting.
        foreach (var rr in CashRoundingReport.Rows(r, l.CashRounding, l.Donations, Sfl))
            rows.Add(new SlipRow(rr.Label, rr.Value));
        if (r.PayIn > 0) rows.Add(new SlipRow(l.PayInTotal, Sfl(r.PayIn)));
        if (r.PayOut > 0) rows.Add(new SlipRow(l.PayOutTotal, Sfl(r.PayOut)));
        if (r.Drops > 0) rows.Add(new SlipRow(l.DropsTotal, Sfl(r.Drops)));
        // Expected cash is left out entirely in blind mode, so the counted figure cannot be
        // matched against it on paper.
        if (!r.Blind) rows.Add(new SlipRow(l.ExpectedCash, Sfl(r.ExpectedCash), Bold: true));
        if (r.CountedCash is { } counted) rows.Add(new SlipRow(l.CountedCash, Sfl(counted)));
        // A negative discrepancy prints as a shortage and a positive one as an overage, both as
        // absolute values. For example, -3.5 prints as Shortage "3.50"; zero prints as an exact
        // match.
        if (r.Discrepancy is { } d)
            rows.Add(d == 0 ? new SlipRow(l.ExactMatch, Sfl(0), Bold: true) :
                new SlipRow(d < 0 ? l.Shortage : l.Overage, Sfl(Math.Abs(d)), Bold: true));
        return rows;

        // These local functions are declared after the return but can be used above it. Sfm swaps
        // in the hidden label when the report is blind.
        string Sfm(double n) => r.Blind ? l.Hidden : Sfl(n);
        string Sfl(double n) => Money(n, currency);
    }

    /// <summary>
    /// dateOf turns stored timestamps into display text. An empty result drops that line, and a
    /// missing ClosedAt adds no closing line.
    /// </summary>
    public static PrintDocument CashReport(
        string locationName, bool z, CashReport r, CashReportPrintLabels l, string currency,
        Func<string, string> dateOf, IReadOnlyList<string>? sellerLines = null, int width = DefaultWidth,
        PrintDocApplied? ap = null)
    {
        var who = new List<string>();
        if (!string.IsNullOrWhiteSpace(r.Cashier.Name)) who.Add(l.Cashier + ": " + r.Cashier.Name);
        if (dateOf(r.OpenedAt) is { Length: > 0 } o) who.Add(l.OpenedAt + ": " + o);
        if (r.ClosedAt is { } c && dateOf(c) is { Length: > 0 } cd) who.Add(l.ClosedAt + ": " + cd);

        var header = new List<string>();
        header.AddRange((sellerLines ?? Array.Empty<string>()).Where(s => !string.IsNullOrWhiteSpace(s)));
        header.Add(z ? l.ZReport : l.XReport);
        header.AddRange(who);
        return Decorated(Document(locationName, header, ReportRows(r, l, currency), width), ap);
    }

    /// <summary>
    /// Lays out a centred large bold title, the subtitle lines joined into one centred block, and a
    /// rule. A second rule follows only when there are rows, so the table sits under a double rule.
    /// </summary>
    static PrintDocument Document(string title, IReadOnlyList<string> subtitle,
        IReadOnlyList<SlipRow> rows, int width)
    {
        var lines = new List<PrintLine>();
        // title is optional
        if (!string.IsNullOrWhiteSpace(title)) lines.Add(new(Text: title, Align: "center", Bold: true, Size: 2));
        if (subtitle.Count > 0) lines.Add(new(Text: string.Join("\n", subtitle), Align: "center"));
        lines.Add(new("rule"));
        if (rows.Count > 0)
        {
            lines.Add(new("rule"));
            foreach (var r in rows) lines.Add(new("cols", Bold: r.Bold, Left: r.Label, Right: r.Value));
        }
        // Every slip ends with a paper cut and never opens the cash drawer.
        return new PrintDocument(Width: width, Lines: lines, Cut: true, OpenDrawer: false);
    }

    /// <summary>Fresh idempotency key for one cash movement (one per operator action).</summary>
    public static string NewOpId(long? nowMs = null) =>
        "slip_" + (nowMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
}
