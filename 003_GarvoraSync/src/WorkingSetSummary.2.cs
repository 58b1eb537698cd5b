/*
 * Reduces working-set statuses to one summary. Each domain's age is the minimum OldestFetchedAtMs
 * across all manifests, and Damaged is true if any status is damaged, even one without a manifest.
 * SetVersion comes from a single chosen manifest. With no manifests at all, Of returns null.
 */
using System.Collections.Generic;
using System.Linq;

namespace Garvora.Sync;

/// <summary>Сводка рабочих наборов: давность доменов, признак повреждения и версия набора.</summary>
public sealed record WorkingSetSummary(
    long? MenuAtMs, long? ProfileAtMs, long? StaffAtMs, long? TablesAtMs, bool Damaged, string SetVersion)
{
    /// <summary>
    /// Covers only the menu, profile and staff ages and skips null values. If all three are null,
    /// the result is null.
    /// </summary>
    public long? OldestAtMs => new[] { MenuAtMs, ProfileAtMs, StaffAtMs }.Where(x => x.HasValue).Min();

    public static WorkingSetSummary Of(IReadOnlyList<WorkingSetStatus> sets, string identity = null)
    {
        var manifests = sets.Select(s => s.Manifest).OfType<WorkingSetManifest>().ToList();
        if (manifests.Count == 0) return null;
        // Prefers the manifest whose Scope equals identity. Otherwise it takes the one with the
        // shortest Scope, and the earliest one wins a tie.
        var m = manifests.FirstOrDefault(m => m.Scope == identity) ?? manifests.OrderBy(m => m.Scope.Length).First();
        long? Oldest(CopyDomain d) => manifests.Select(m => m.OldestFetchedAtMs(d)).Where(x => x.HasValue).Min();
        return new WorkingSetSummary(
            Oldest(CopyDomain.Catalog), Oldest(CopyDomain.Profile), Oldest(CopyDomain.Staff), Oldest(CopyDomain.Tables),
            sets.Any(s => s.Damaged), m.SetVersion);
    }
}
