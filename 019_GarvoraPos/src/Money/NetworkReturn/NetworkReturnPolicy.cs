using System.Text.Json.Nodes;

namespace Garvora.Pos.Money.NetworkReturn;

/// <summary>The network-return switch, read from `settings.networkReturns` in profile.json, plus the
/// seller identity from `settings.taxIdentity` (null till the tax id arrives).</summary>
public sealed record NetworkReturnPolicy(bool Enabled, JsonObject? Seller)
{
    /// <summary>
    /// Off means the switch is off and there is no seller. This one instance is shared by every
    /// fallback.
    /// </summary>
    public static NetworkReturnPolicy Off { get; } = new(false, null);
}
