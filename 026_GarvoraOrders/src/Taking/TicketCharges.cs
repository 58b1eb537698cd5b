/*
 * Pairs a ticket's service fee with a check-level discount amount.
 */
using Garvora.Core.Models;

namespace Garvora.Orders.Taking;

public sealed record TicketCharges(ServiceFee Fee, double CheckDiscount);
