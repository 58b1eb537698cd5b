namespace Garvora.Pos.Catalog;

/// <summary>
/// The parent selector's result: the workspace in effect, its provenance, and the allow-listed choices the
/// cashier could switch to. Hosts listen to <see cref="Layout"/> through <c>BindPosLayout</c>; they must not
/// apply a missing, unknown, or not-allowed workspace. Event-triggered only: restore, config change,
/// successful selection, the current cashier's explicit switch. Never a timer and never a hardware event.
/// </summary>
public sealed record PosActiveWorkspace(
    PosWorkspace? Workspace,
    PosWorkspaceSource Source,
    IReadOnlyList<PosWorkspace> Switchable,
    bool LocalChoiceRejected)
{
    /// <summary>
    /// Shared empty result: with no workspace, Layout is null and CanSwitch is false.
    /// </summary>
    public static PosActiveWorkspace None { get; } = new(null, PosWorkspaceSource.None, [], false);

    /// <summary>Rejected injected ids (configuration values, never prose). Empty when the current choice is valid.</summary>
    public IReadOnlyList<string> Rejected { get; init; } = [];

    /// <summary>
    /// The target key the active workspace owns (<c>PosWorkspaceRouting.ByTarget</c>), or null when the
    /// workspace owns several targets or routing declares none.
    /// </summary>
    public string? TargetKey { get; init; }

    public PosScreenLayout? Layout => Workspace?.Layout;

    /// <summary>
    /// A single allowed workspace offers nothing to switch to, so at least two are needed.
    /// </summary>
    public bool CanSwitch => Switchable.Count > 1;

    /// <summary>
    /// Compares list contents rather than references. Switchable counts as equal when the ids match
    /// in the same order, and Rejected is order-sensitive.
    /// </summary>
    public bool Equals(PosActiveWorkspace? other) => other is not null
        && Equals(Workspace, other.Workspace)
        && Source == other.Source
        && LocalChoiceRejected == other.LocalChoiceRejected
        && TargetKey == other.TargetKey
        && Rejected.SequenceEqual(other.Rejected)
        && Switchable.Select(w => w.Id).SequenceEqual(other.Switchable.Select(w => w.Id));

    public override int GetHashCode() => HashCode.Combine(Workspace?.Id, Source, Switchable.Count);
}
