namespace Garvora.Pos.Catalog;

/// <summary>
/// A provider's validated workspace bundle and the consumer's routing data. <see cref="Legacy"/> is the
/// pre-projection shape: no declared workspaces, only the old per-workspace provider reads; the parent
/// synthesizes the single implicit <c>pos.default</c> workspace and never stores that synthesis.
/// </summary>
public sealed record PosWorkspaceSet(
    IReadOnlyList<PosWorkspace> Workspaces,
    PosWorkspaceRouting Routing,
    bool Legacy)
{
    /// <summary>No workspaces declared: every context resolves to no workspace.</summary>
    public static PosWorkspaceSet None { get; } = new([],
        new PosWorkspaceRouting("", new Dictionary<string, string>(), new Dictionary<string, string>(), []), false);

    /// <summary>The declared workspace for <paramref name="id"/>, or null for an unknown id (treated as absent).</summary>
    public PosWorkspace? Find(string? id)
        => id is null ? null : Workspaces.FirstOrDefault(w => w.Id == id);

    /// <summary>
    /// Routing maps are sorted by ordinal key before comparing, so {a:x, b:y} equals {b:y, a:x}.
    /// Workspaces and AllowCashierSwitch stay order-sensitive.
    /// </summary>
    public bool Equals(PosWorkspaceSet? other)
        => other is not null
           && Legacy == other.Legacy
           && Workspaces.SequenceEqual(other.Workspaces)
           && Routing.DefaultWorkspaceId == other.Routing.DefaultWorkspaceId
           && Routing.ByDevice.OrderBy(kv => kv.Key, StringComparer.Ordinal)
               .SequenceEqual(other.Routing.ByDevice.OrderBy(kv => kv.Key, StringComparer.Ordinal))
           && Routing.ByRole.OrderBy(kv => kv.Key, StringComparer.Ordinal)
               .SequenceEqual(other.Routing.ByRole.OrderBy(kv => kv.Key, StringComparer.Ordinal))
           && Routing.ByTarget.OrderBy(kv => kv.Key, StringComparer.Ordinal)
               .SequenceEqual(other.Routing.ByTarget.OrderBy(kv => kv.Key, StringComparer.Ordinal))
           && Routing.AllowCashierSwitch.SequenceEqual(other.Routing.AllowCashierSwitch);

    /// <summary>
    /// Hashes only fields that Equals also compares, so equal sets always share a hash. Sets that
    /// differ only in routing maps collide.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Workspaces.Count, Routing.DefaultWorkspaceId, Legacy);
}
