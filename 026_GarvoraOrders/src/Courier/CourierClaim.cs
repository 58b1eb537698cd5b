namespace Garvora.Orders.Courier;

/// <summary>
/// The courier-claim payload the OWNER's POST /actions can write: the `status` flip + `courier` node +
/// `courierOverride` / `courierAction` flags.
/// </summary>
public static class CourierClaim
{
    public static System.Text.Json.Nodes.JsonObject Assign(string sub, string name, string takenAtIso, bool @override)
    {
        var p = new System.Text.Json.Nodes.JsonObject
        {
            ["status"] = "delivering",
            ["courier"] = new System.Text.Json.Nodes.JsonObject { ["sub"] = sub, ["name"] = name, ["takenAt"] = takenAtIso },
        };
        // The override flag is written only when true; otherwise the key is absent, not false.
        if (@override) p[OverrideKey] = true;
        p[ActionKey] = @override ? ActionReassign : ActionAssign;
        return p;
    }

    public const string OverrideKey      = "courierOverride";
    public const string ActionKey        = "courierAction";
    public const string ActionAssign     = "assign";
    public const string ActionReassign   = "reassign";
    public const string ActionUnassign   = "unassign";

    public static System.Text.Json.Nodes.JsonObject Unassign() => new()
    {
        ["status"] = "awaiting_pickup",
        ["courier"] = new System.Text.Json.Nodes.JsonObject { ["sub"] = "", ["name"] = "", ["takenAt"] = "", ["pickedUpAt"] = "" },
        [ActionKey] = ActionUnassign,
    };

    /// <summary>The handoff-confirm is still open: no pickup has been recorded on the courier node and the
    /// order's custody is not open.</summary>
    public static bool HandoffAllowed(Garvora.Core.Models.OrderFile? order)
        => order is not null
           && string.IsNullOrWhiteSpace(order.Courier?.PickedUpAt)
           && !OwnerLifecycle.CustodyOpen(OwnerLifecycle.CanonOf(order));

    /// <summary>The awaiting-courier handoff-confirm is still meaningful: the order is not already awaiting
    /// pickup, paid, cancelled, returning, rejected or refunded, and <see cref="HandoffAllowed"/> holds.</summary>
    public static bool AwaitingPickupAllowed(Garvora.Core.Models.OrderFile? order)
    {
        if (order is null) return false;
        // Status is compared trimmed and lowercase; a null status counts as empty and passes this
        // check.
        var st = (order.Status ?? "").Trim().ToLowerInvariant();
        if (st is "awaiting_pickup" or "paid" or "cancelled" or "returning" or "rejected" or "refunded") return false;
        return HandoffAllowed(order);
    }
}
