namespace Garvora.Pos.Money;

/// <summary>
/// Every label the kiosk's printed Z/X report shows. The native cash-report printouts
/// (<c>LocalPrinting.PrintCashDrawerReport</c>) print each getter below in full, LEFT-aligned, so every
/// getter owns the <em>complete</em> West-side line with its trailing separator (":", "£", "=:"). A native-report
/// label is rendered on the West side only, so there is nothing to repeat on the East (matching the cusSys native
/// renderer). Per the POS-on-server reports contract these are copied VERBATIM from the a49/a51 environment keys,
/// even where the key's casing/wording is off (e.g. "Opning Flot:"); do not "tidy" them in the parser or here.
///
/// Order mirrors cusSys <c>CashDrawer::printCashDrawerReport</c>. The diagnostic "Additional drops" rows
/// (numberOfDrops / totalDrops) are deliberately absent: consistent scope with the native reports, hidden like all
/// the diagnostic fields.
/// </summary>
public sealed record CashReportPrintLabels(
    string XReport,       // printCashDrawerXReport     — "X report"
    string ZReport,       // printCashDrawerZReport     — "Z report"
    string Cashier,       // cashierlabel               — "Cashier name:" (printPad3 value)
    string OpenedAt,      // timeopenedlabel            — "Opened Session Time:"
    string ClosedAt,      // Z timeclosedlabelz         — "Closed Session Time:"
    string OpeningFloat,  // Z openingfloatlabel        — "Opning Flot:" — last session's Counted Cash (printPad3 £)
    string SalesCash,     // Z salestotalcashlabel      — "Sales Total Cash:"
    string SalesCard,     // Z salestotalcardlabel      — "Sales Total Card:"
    string SalesOther,    // Z salestotalothercardslabel — "Sales Total Other cards:"
    string GrossSales,    // Z grossalesformlabel       — "Gross Sales Form:"
    string Tips,          // Z tipslabel                — "Tips:"
    string AddOnTax,      // Z totaladdontaxlabel       — "Total Add On Tax:"
    string NetSales,      // Z totalnetsalescardform    — "Total Net Sales Ex-Vat:"
    string ServiceCharge, // Z online-chcare            — "Service Charge:" ("" when zero, per cusSys)
    string CompanionFees, // Z companion-fees           — "Companion Fees:" ("" when none recorded)
    string PayInTotal,    // Z payintotallabel          — "Pay In Total:"
    string PayOutTotal,   // Z payouttotallabel         — "Pay Out Total:"
    string DropsTotal,    // Z dropstotallabel          — "Drops Total:" (cash drops only — DApp stores none yet)
    string ExpectedCash,  // Z timetodrawerformlabel    — "Amounte in Cash Drawer:"
    string CountedCash,   // Z mainform                 — "CashCounted in Cash Drawer:"
    string ExactMatch,    // Z cashdrawerexactmatchformlabel — "Cash Drawer Exact Match:"
    string Shortage,      // Z shortageformlabel        — "Shortage:"
    string Overage,       // Z overageformlabel         — "Overage:"
    string Hidden = "***")
{
    // POS cash-rounding lines (kiosk-local; ride only like the Hidden diagnostics). "" = skipped.
    public string CashRounding { get; init; } = ""; // POS cash rounding — "Cash Rounding:" (trader-owned; signed roundings)

    // Default "" means no donation label. When passed as the donations label to
    // CashRoundingReport.Rows, an empty label makes Rows skip the Charity Donated line and its
    // per-fund rows, even when donations were taken. A label holding "{n}" gets the count
    // substituted there; any other label gets " (n)" appended. So "Charity Donated ({n}):" with 3
    // donations prints "Charity Donated (3):", and "Charity Donated:" prints "Charity Donated:
    // (3)". Set it with init or a with-expression, since the record has no positional slot for it.
    public string Donations { get; init; } = ""; // POS Round Up & Donate — "(Round-up) Charity Donated (n):" (trader-owned; positive to charity)
}
