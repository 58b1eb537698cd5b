/*
 * Adapts the controller to the cash tender interface, so tender payments go through TakePay. It
 * also supplies a chit-printing step that only suppresses the next fire submit.
 */
using Garvora.Core.Models;
using Garvora.Orders.Bill;
using Garvora.Orders.Pay;
using Garvora.Orders.Taking;

namespace Garvora.Pos.Controller;

public sealed partial class PosOrderController
{
    private sealed class PosRestTender(PosOrderController c) : Garvora.Orders.Pay.CashTender.ITender
    {
        /// <summary>
        /// Each call becomes a cash-only PosPayRequest that carries the tip, and TakePay's result
        /// is returned unchanged.
        /// </summary>
        public Garvora.Orders.Pay.CashTender.Result Take(
            double amount, double cashReceived, double tip) =>
            c.TakePay(new PosPayRequest(amount, cashReceived) { Tip = tip, CashOnly = true });
    }

    private async Task PrintChitOnlyAsync(
        OrderFile file,
        LocationInfo loc,
        string orderId,
        IReadOnlySet<string>? addedIds) =>
        _fireSubmit?.SuppressOnce();
}
