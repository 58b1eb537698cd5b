using Garvora.Orders.Pay;
using Garvora.Pos.Money;

namespace Garvora.Pos.Controller;

/// <summary>
/// Issue du remboursement sans ticket : étapes franchies (<see cref="Progress"/>) et
/// consignation fiscale (<see cref="Fiscal"/>).
/// </summary>
public sealed record NoReceiptRefundOutcome(NoReceiptProgress Progress, FiscalOutcome Fiscal);
