using Garvora.Core.Models;
using Garvora.Orders.Signals;
using Garvora.Pos.Money;

namespace Garvora.Pos.Host;

/// <summary>One signature per screen: the PIN-signed person first, the logged-in device user
/// otherwise. A device user whose name is not a person's name signs with an empty name.</summary>
public static class PosOrderSigner
{
    /// <summary>
    /// Returns null only when there is neither a PIN operator with a Sub nor a device user.
    /// </summary>
    public static StaffIdentity Of(StaffIdentity me, PinOperator op)
    {
        if (op is { Sub.Length: > 0 })
        {
            // A non-empty Sub requires a non-null op.Name. A blank operator role takes the device
            // user's role, or "waiter" when there is none.
            return new StaffIdentity(op.Sub, op.Name.Trim(),
                string.IsNullOrWhiteSpace(op.Role) ? me?.Role ?? "waiter" : op.Role)
            { IsPersonName = op.Name.Trim().Length > 0 };
        }
        if (me is null)
        {
            return null;
        }
        return me.IsPersonName ? me : me with { Name = "" };
    }

    /// <summary>The same person for a cancelled item.</summary>
    public static CancelledBy Canceller(StaffIdentity me, PinOperator op)
    {
        var s = Of(me, op);
        // A missing signer gives no CancelledBy at all, not an empty one.
        return s is null ? null : new CancelledBy(s.Sub, s.Name, null);
    }
}
