namespace Garvora.Pos.Catalog;

/// <summary>Consumer routing data for workspace selection. Providers declare the same data as plain JSON on the role config.</summary>
/// <param name="DefaultWorkspaceId">The workspace used when routing has nothing to say.</param>
/// <param name="ByDevice">Device id -> workspace id; the parent's injected choice.</param>
/// <param name="ByRole">RoleId -> workspace id; a role's most restricted workspace.</param>
/// <param name="AllowCashierSwitch">Workspace ids a local cashier choice may select; the configuration owner's list.</param>
public sealed record PosWorkspaceRouting(
    string DefaultWorkspaceId,
    IReadOnlyDictionary<string, string> ByDevice,
    IReadOnlyDictionary<string, string> ByRole,
    IReadOnlyList<string> AllowCashierSwitch)
{
    /// <summary>Target keys such as <c>pos.product.detail</c> -> workspace id; answers "which surface does this action need".</summary>
    public IReadOnlyDictionary<string, string> ByTarget { get; init; }
        = new Dictionary<string, string>();
}
