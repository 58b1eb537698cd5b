/*
 * Carries one open-amount line request, where Qty defaults to 1 and every optional field stays
 * null.
 */
namespace Garvora.Pos.Money.FreePrice
{
    public sealed record OpenAmountInput(
        string LineId,
        double Amount,
        int Qty = 1,
        string Name = null,
        string ReasonCode = null,
        string Reason = null,
        FreePriceApprover Approver = null);
}
