using Garvora.Orders.Taking;

namespace Garvora.Pos.Host;

/// <summary>
/// The two Money→Taking projections a taking host makes at its edge: a field-for-field copy of the
/// receipt approval and of the role's allowances, handed to the taking core by plain value.
/// </summary>
public static class TakingApprovals
{
    /// <summary>
    /// A null approval maps to null. Every field is copied as it stands, with no conversion.
    /// </summary>
    public static Garvora.Orders.Taking.ReceiptApproval? ToTaking(Garvora.Pos.Money.ReceiptApproval? a)
        => a is null ? null : new Garvora.Orders.Taking.ReceiptApproval
        {
            BySub = a.BySub, ByName = a.ByName, ByRole = a.ByRole,
            Kind = a.Kind, Detail = a.Detail, At = a.At, Ticket = a.Ticket,
        };

    /// <summary>
    /// Arguments are positional, so they must keep the constructor's order; swapping two of the
    /// bool flags would still compile.
    /// </summary>
    public static Garvora.Orders.Taking.RolePermissions? ToTaking(Garvora.Pos.Permissions.RolePermissions? p)
        => p is null ? null : new Garvora.Orders.Taking.RolePermissions(
            p.MaxDiscountPercent, p.CanVoid, p.CanRefundWithoutReceipt, p.CanApprove);
}
