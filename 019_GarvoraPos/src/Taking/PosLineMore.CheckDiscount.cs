using System.Text.Json.Nodes;
using Garvora.Orders.Taking;
using Garvora.Pos.Money;
using RolePermissions = Garvora.Pos.Permissions.RolePermissions;

namespace Garvora.Pos.Taking;

/// per-check discount rules: the wire shape written on apply, the
/// percentage preview and the approval gate.
public static partial class PosLineMore
{
    /// <summary>
    /// pct uses the same cap of 100 as Percent, so the written rule and the approval preview agree.
    /// </summary>
    public static JsonObject Rule(PosCheckDiscountRule draft)
    {
        // a pct above 100 is written as 100; an amount is written as given, without a cap.
        JsonObject o = draft.Type == "pct"
            ? new JsonObject { ["pct"] = Math.Min(100, draft.Value) }
            : new JsonObject { ["amount"] = draft.Value };
        // reason is left out when null, while reasonCode is written every time.
        if (draft.Reason is { } r) o["reason"] = r;
        o["reasonCode"] = draft.ReasonCode;
        return o;
    }

    // a percentage preview of the discount; an amount on a non-positive
    // gross counts as 0.
    public static double Percent(PosCheckDiscountRule draft, double gross)
        => draft.Type == "pct" ? Math.Min(100, draft.Value) : !(gross > 0) ? 0 : draft.Value / gross * 100;

    // without permissions there is nothing to approve.
    public static bool NeedsApproval(RolePermissions? perm, PosCheckDiscountRule draft, double gross)
        => perm is not null && PosPermissions.DiscountNeedsApproval(perm, Percent(draft, gross));

    public static double Damage(PosCheckDiscountRule draft, double gross)
        => PosCheckDiscount.Damage(draft, gross);

    // name, value and reason, joined by " · ".
    public static string Detail(string name, PosCheckDiscountRule draft, string currencySymbol)
        => name + " · " + PosCheckDiscount.ValueLabel(draft, currencySymbol)
            + (draft.Reason is { } r ? " · " + r : "");
}
