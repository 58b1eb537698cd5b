/*
 * Holds one cashier role's permission settings and a config that maps string keys to them; most
 * flags default to false or zero, while three nullable flags default to null.
 */
namespace Garvora.Pos.Permissions;

/// <summary>
/// Permissions granted to a cashier role.
/// </summary>
public sealed record RolePermissions(
    double MaxDiscountPercent = 0,
    bool CanVoid = false,
    bool CanRefundWithoutReceipt = false,
    bool CanApprove = false,
    bool ReprintNeedsApproval = false,
    bool CanAttachGuest = false,
    bool? CanOpenAmount = null,
    bool? CanPriceOverride = null,
    bool? CanAdjustPayment = null);

public sealed record PosPermissionsConfig(IReadOnlyDictionary<string, RolePermissions> Roles)
{
    /// <summary>
    /// The parameterless form starts with an empty dictionary with the default comparer, so no key
    /// has a permission set until one is added.
    /// </summary>
    public PosPermissionsConfig()
        : this(new Dictionary<string, RolePermissions>())
    {
    }
}
