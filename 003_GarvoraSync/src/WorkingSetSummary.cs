namespace Garvora.Sync;

/// <summary>The freshness and damage of the working sets behind one session: when each surface was last
/// fetched, whether any set is damaged, and the version of the set that governs. A host's permit path
/// reads freshness from the copy here rather than from the network.</summary>
public sealed record WorkingSetSummary(
    long? MenuAtMs, long? ProfileAtMs, long? StaffAtMs, long? TablesAtMs,
    bool Damaged, string SetVersion)
{
    /// <summary>The oldest of the menu, profile and staff dates.</summary>
    public long? OldestAtMs => new[] { MenuAtMs, ProfileAtMs, StaffAtMs }.Where(x => x is not null).Min();

    /// <summary>The summary of the working sets <paramref name="sets"/> describe, or null when none of
    /// them has a manifest. Each surface date is the oldest over every set's manifest
    /// (<see cref="WorkingSetManifest.OldestFetchedAtMs"/>); damage is any set's. The version is that of
    /// the set whose scope is <paramref name="identity"/>, else of the set with the shortest scope.</summary>
    public static WorkingSetSummary? Of(IReadOnlyList<WorkingSetStatus> sets, string? identity = null)
    {
        // Sets without a manifest are dropped from the dates and the version. They still count
        // toward Damaged, which reads every set.
        var manifests = sets.Select(s => s.Manifest).OfType<WorkingSetManifest>().ToList();
        if (manifests.Count == 0) return null;
        // Each date is the minimum over manifests, ignoring nulls. For 250 and 100 it is 100. If
        // no manifest has the domain, Min over an empty long? sequence gives null.
        long? At(CopyDomain d) => manifests.Select(m => m.OldestFetchedAtMs(d)).Where(x => x is not null).Min();
        // The set named by the identity first; absent it, the one with the shortest scope — never empty,
        // there is at least one manifest.
        var current = manifests.FirstOrDefault(m => m.Scope == identity) ?? manifests.OrderBy(m => m.Scope.Length).First();

        // MenuAtMs is taken from the Catalog domain. TablesAtMs is reported but left out of
        // OldestAtMs.
        return new WorkingSetSummary(
            At(CopyDomain.Catalog),
            At(CopyDomain.Profile),
            At(CopyDomain.Staff),
            At(CopyDomain.Tables),
            sets.Any(s => s.Damaged),
            current.SetVersion);
    }
}
