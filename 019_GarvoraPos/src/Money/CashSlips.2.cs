/*
 * Builds printable documents for cash-office slips: a slip for a single cash movement, and X or Z
 * shift cash reports. MovementRows and ReportRows turn a movement or a report into label/value
 * rows, and which rows appear depends on which data is present. Movement and CashReport build a
 * header list: non-blank seller lines, then a title, then either the movement id or the cashier
 * and open/close lines. They pass that header and the rows to the private Document builder at the
 * given width. Every amount goes through Money, so all amounts share one invariant-culture format.
 */
using System.Globalization;
using Garvora.Orders.Bill;

namespace Garvora.Pos.Money;

/// <summary>
/// Localized labels for the report slip; Hidden is printed in place of cash figures when a report
/// is blind.
/// </summary>
public sealed record CashReportPrintLabels(
    string XReport, string ZReport, string Cashier,
    string OpenedAt, string ClosedAt,
    string OpeningFloat, string SalesCash, string SalesCard, string SalesOther,
    string GrossSales, string Tips, string AddOnTax, string NetSales,
    string ServiceCharge, string CompanionFees,
    string PayInTotal, string PayOutTotal, string DropsTotal, string ExpectedCash,
    string CountedCash, string ExactMatch, string Shortage, string Overage,
    string Hidden = "***");

/* Money-office slips: cash-movement result slip + cash X/Z reports. Same label+value contract as
   `DailyReports`, but rows MAY carry the bold "amount bar" (`SlipRow.Bold`). */
public static class CashSlips
{
    public const int DefaultWidth = 42;
    public const string SignLine = "________________";

    /// <summary>
    /// Zero-decimal currencies print no fraction and others print two digits. For example, 12.5 in
    /// a two-decimal currency gives "12.50" plus a space and the symbol. Trim drops the trailing
    /// space when the symbol is empty.
    /// </summary>
    public static string Money(double n, string currency) =>
        (n.ToString(BillMoney.IsZeroDecimal(currency) ? "0" : "0.00", CultureInfo.InvariantCulture)
         + " " + BillMoney.Symbol(currency)).Trim();

    /// <summary>
    /// Rows follow a fixed order: date, type, category, counterparty, document, comment, cashier,
    /// bold amount, then the signature lines.
    /// </summary>
    public static IReadOnlyList<SlipRow> MovementRows(
        CashMovement m, MovementSlipLabels l, string currency, string cashierName, string dateText)
    {
        var rows = new List<SlipRow>();
        if (!string.IsNullOrWhiteSpace(dateText)) rows.Add(new SlipRow(l.Date, dateText));
        // A recognized movement type prints its localized name. If the type is unknown or has no
        // name, the raw type string is printed.
        rows.Add(new SlipRow(l.Type,
            CashMovementTypes.Of(m.Type) is { } t && l.TypeNames.TryGetValue(t, out var tn) ? tn : m.Type));
        if (m.Category is { Length: > 0 } c)
            rows.Add(new SlipRow(l.Category, l.CategoryNames.TryGetValue(c, out var cn) ? cn : c));
        var cp = m.Counterparty?.Name;
        // A whitespace-only name counts as no counterparty, so it suppresses both the counterparty
        // row and the receiver signature.
        if (cp is not null && string.IsNullOrWhiteSpace(cp)) cp = null;
        if (cp is not null) rows.Add(new SlipRow(l.Counterparty, cp));
        var doc = !string.IsNullOrWhiteSpace(m.DocNumber) ? m.DocNumber : null;
        // Only the "bank_deposit" category uses the deposit-document label; every other category,
        // including none, uses the supplier label.
        if (doc is not null) rows.Add(new SlipRow(m.Category == "bank_deposit" ? l.DepositDoc : l.SupplierDoc, doc));
        // A reason containing '#' is never printed as a comment.
        if (!string.IsNullOrWhiteSpace(m.Reason) && !m.Reason.Contains('#'))
            rows.Add(new SlipRow(l.Comment, m.Reason));
        if (!string.IsNullOrWhiteSpace(cashierName)) rows.Add(new SlipRow(l.Cashier, cashierName));
        rows.Add(new SlipRow(l.Amount, Money(m.Amount, currency), Bold: true));
        rows.Add(new SlipRow(l.SignGave, SignLine));
        // The giver always signs, but a receiver line is added only when a counterparty or a
        // document number is present.
        if (cp is not null || doc is not null) rows.Add(new SlipRow(l.SignGot, SignLine));
        return rows;
    }

    public static PrintDocument Movement(
        string locationName, CashMovement m, MovementSlipLabels l, string currency, string cashierName, string dateText,
        IReadOnlyList<string>? sellerLines = null, int width = DefaultWidth) =>
        Document(locationName,
            [.. (sellerLines ?? []).Where(s => !string.IsNullOrWhiteSpace(s)), l.Title, "#" + m.Id],   // seller block → title → id
            MovementRows(m, l, currency, cashierName, dateText), width);

    public static IReadOnlyList<SlipRow> ReportRows(CashReport r, CashReportPrintLabels l, string currency)
    {
        string M(double n) => Money(n, currency);
        // In a blind report, cash sales and gross sales show the Hidden label, while card, other
        // and tip amounts are still printed.
        string BlindM(double n) => r.Blind ? l.Hidden : M(n);
        var rows = new List<SlipRow>
        {
            new(l.OpeningFloat, M(r.OpeningFloat)),
            new($"{l.SalesCash} ({r.Cash.Count})", BlindM(r.Cash.Total)),
            new($"{l.SalesCard} ({r.Card.Count})", M(r.Card.Total)),
        };
        // Each terminal gets its own card line after the card total, in the order CardByTerminal
        // yields them.
        foreach (var (term, a) in r.CardByTerminal)
            rows.Add(new SlipRow($"{l.SalesCard} · {term} ({a.Count})", M(a.Total)));
        if (r.Other.Count > 0) rows.Add(new SlipRow($"{l.SalesOther} ({r.Other.Count})", M(r.Other.Total)));
        rows.Add(new SlipRow($"{l.GrossSales} ({r.OrdersCount})", BlindM(r.GrossSales), Bold: true));
        if (r.Tips is { Total: > 0 } t) rows.Add(new SlipRow($"{l.Tips} ({t.Count})", M(t.Total)));
        // Tax + net. Silent when no chain leg (a standalone restaurant's evidence is unchanged).
        if (r.Tax is { } tx && CashShiftMath.NetSales(r) is { } net)
        {
            // The tax and net rows appear together, and only when the report has tax and NetSales
            // returns a value.
            rows.Add(new SlipRow($"{l.AddOnTax} ({tx.Count})", M(tx.Total)));
            rows.Add(new SlipRow(l.NetSales, M(net), Bold: true));
        }
        if (r.Companion is { Total: > 0 } co) rows.Add(new SlipRow($"{l.CompanionFees} ({co.Count})", M(co.Total)));
        if (r.ServiceCharge is { Total: > 0 } sc) rows.Add(new SlipRow($"{l.ServiceCharge} ({sc.Count})", M(sc.Total)));
        if (r.PayIn > 0) rows.Add(new SlipRow(l.PayInTotal, M(r.PayIn)));
        if (r.PayOut > 0) rows.Add(new SlipRow(l.PayOutTotal, M(r.PayOut)));
        if (r.Drops > 0) rows.Add(new SlipRow(l.DropsTotal, M(r.Drops)));
        // Expected cash is omitted entirely for blind reports instead of being masked.
        if (!r.Blind) rows.Add(new SlipRow(l.ExpectedCash, M(r.ExpectedCash), Bold: true));
        if (r.CountedCash is { } counted) rows.Add(new SlipRow(l.CountedCash, M(counted)));
        // A discrepancy of zero prints ExactMatch. Otherwise the sign picks the label and the
        // magnitude is printed: for example, -3.5 gives Shortage "3.50".
        if (r.Discrepancy is { } d)
            rows.Add(d == 0
                ? new SlipRow(l.ExactMatch, M(0), Bold: true)
                : new SlipRow(d < 0 ? l.Shortage : l.Overage, M(Math.Abs(d)), Bold: true));
        return rows;
    }

    /// <summary>
    /// The z flag selects the Z or X title. A date line is skipped when dateOf returns an empty
    /// string, and the closed line is also skipped when ClosedAt is null.
    /// </summary>
    public static PrintDocument CashReport(
        string locationName, bool z, CashReport r, CashReportPrintLabels l, string currency, Func<string, string> dateOf,
        IReadOnlyList<string>? sellerLines = null, int width = DefaultWidth)
    {
        var subtitle = new List<string>();
        if (!string.IsNullOrWhiteSpace(r.Cashier.Name)) subtitle.Add(l.Cashier + ": " + r.Cashier.Name);
        if (dateOf(r.OpenedAt) is { Length: > 0 } o) subtitle.Add(l.OpenedAt + ": " + o);
        if (r.ClosedAt is { } c && dateOf(c) is { Length: > 0 } cd) subtitle.Add(l.ClosedAt + ": " + cd);
        return Document(
            locationName, [.. (sellerLines ?? []).Where(s => !string.IsNullOrWhiteSpace(s)), z ? l.ZReport : l.XReport, .. subtitle],
            ReportRows(r, l, currency), width);
    }

    /// <summary>
    /// A blank title is skipped, but the rule after the header is always emitted.
    /// </summary>
    static PrintDocument Document(
        string title, IReadOnlyList<string> subtitle, IReadOnlyList<SlipRow> rows, int width)
    {
        var body = new List<PrintLine>();
        // Title → subtitle is two views of one header block, so subtitle directly follows
        // the title (no rule between them).
        if (!string.IsNullOrWhiteSpace(title))
            body.Add(new PrintLine(Text: title, Align: "center", Bold: true, Size: 2));
        // All subtitle entries are joined by newlines into one centered line, so the header stays
        // a single block.
        if (subtitle.Count > 0) body.Add(new PrintLine(Text: string.Join("\n", subtitle), Align: "center"));
        // Rule after the header; a second rule directly before the label/value rows when there are any.
        body.Add(new PrintLine(Type: "rule"));
        if (rows.Count > 0)
        {
            // The second rule appears only when there are rows, so a document without rows ends
            // with a single rule.
            body.Add(new PrintLine(Type: "rule"));
            foreach (var row in rows)
                body.Add(new PrintLine(Type: "cols", Label: row.Label, Value: row.Value, Bold: row.Bold));
        }
        return new PrintDocument(width, body);
    }

    /// Operation id for a printed slip, stamped with the given clock or the current UTC time.
    public static string NewOpId(long? nowMs = null) =>
        "slip_" + (nowMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
}
