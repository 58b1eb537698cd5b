/*
 * Bundles an order summary, tip and payment method; shift, cashier, cash received and operator
 * default to null.
 */
using Garvora.Core.Models;

namespace Garvora.Orders.Pay;

public sealed record PayRequest(
    OrderSummary Order,
    double Tip,
    string Method,
    string? ShiftId = null,
    string? CashierSub = null,
    double? CashReceived = null,
    string? OperatorSub = null
);
