/*
 * Builds a fallback payment record from the bill total plus tip. Only the "cash" method tracks
 * received and change, which start as an exact payment.
 */
using Garvora.Orders.Bill;


namespace Garvora.Orders.Pay;









public sealed record FallbackPosPayment(double Total, double? Received, double? Change)
{
    public static FallbackPosPayment Of(double totalAmount, double tip, string method)
    {
        double total = BillMoney.Round2(totalAmount + tip);

        if (method != "cash") return new FallbackPosPayment(total, null, null);
        return new FallbackPosPayment(total, Received: total, Change: 0.0);
    }


    public FallbackPosPayment WithCashReceived(double? received)
    {
        // A non-cash payment or a null amount leaves the record as it is.
        if (received is null || Received is null) return this;
        var tender = CashTender.Resolve(received, Total);
        return this with { Received = tender.Received, Change = tender.Change };
    }
}
