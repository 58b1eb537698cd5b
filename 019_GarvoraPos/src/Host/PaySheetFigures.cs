namespace Garvora.Pos.Host;

/// <summary>支払いシートに表示する金額。</summary>
public sealed record PaySheetFigures(
    double Tip,
    Garvora.Orders.Bill.PayQuote? Quote,
    double BillLine,
    double CashDiscount,
    bool DiscountApplied,
    double Payable);
