namespace Garvora.Pos.Host;

using Garvora.Orders.Bill;
using Garvora.Pos.Controller;
using Garvora.Pos.Display;

/// <summary>The pay sheet's figures — the tip, the quote, and the reckoned totals.</summary>
public sealed record PaySheetFigures(double Tip, PayQuote Quote, double BillLine, double CashDiscount,
    bool DiscountApplied, double Payable);
