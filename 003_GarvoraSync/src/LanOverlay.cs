using System.Linq;

namespace Garvora.Sync;

/// <summary>
/// The online-only pending overlay: the LAN instruction stream merged with this device's own
/// records into its effective ChangeLog for the touched-order projection, renumbered locally
/// after the sort. Pure functions; the CALLER chooses online only.
/// </summary>
public static class LanOverlay {
    /// <summary>The ±3-day window.</summary>
    public const long WindowMs = 3L * 24 * 60 * 60 * 1000;

    /// <summary>The overlay stream's operational cap.</summary>
    public const int WindowLimit = 10_000;

    /// <summary>The overlay stream as Records: all own records plus open peer entries whose
    /// operation is not already own. Ordering key (created_at ms asc, origin ordinal asc,
    /// seq asc) — origin is selfOrigin for own records and the peer origin for overlay records;
    /// seq is assigned sequentially from 1 AFTER the sort.</summary>
    public static IReadOnlyList<CommandRecord> Records(
        IReadOnlyList<CommandRecord> own,
        IReadOnlyList<LanEntry> lan,
        string selfOrigin) {
        // A peer entry whose operation id matches an own record is dropped, so the own record is
        // the only copy.
        var ownIds = own.Select(r => r.OperationId).ToHashSet(System.StringComparer.Ordinal);
        return own.Select(r => (r.CreatedAtMs, Origin: selfOrigin, r.Seq, Record: r))
            .Concat(from e in lan where e.IsOpen && e.Origin != selfOrigin && !ownIds.Contains(e.OperationId)
                select (e.CreatedAtMs, e.Origin, e.Seq, Record: e.ToRecord()))
            .OrderBy(item => item.CreatedAtMs)
            .ThenBy(item => item.Origin, System.StringComparer.Ordinal)
            .ThenBy(item => item.Seq)
            .ToList()
            .Select((k, i) => k.Item4 with { Seq = i + 1 })
            .ToList();
    }

    /// <summary>Dispatch-level scoping: when the caller supplies an operation-id set, BOTH
    /// inputs are filtered to operations NOT in the set before the merge. Null/empty set =
    /// no filtering.</summary>
    public static IReadOnlyDictionary<string, OrderOverlay.Patch> Patches(
        IReadOnlyList<CommandRecord> own,
        IReadOnlyList<LanEntry> lan,
        string selfOrigin,
        IReadOnlySet<string>? included = null) {
        // Operations in the set are removed from both inputs. A null or empty set leaves both
        // inputs as they are.
        if (included is { Count: > 0 }) {
            own = own.Where(r => !included.Contains(r.OperationId)).ToList();
            lan = lan.Where(e => !included.Contains(e.OperationId)).ToList();
        }

        // With no peer entries, own records go to Pending unmerged and keep their own seq.
        return lan.Count == 0
            ? OrderOverlay.Pending(own)
            : OrderOverlay.Pending(Records(own, lan, selfOrigin), true);
    }

    /// <summary>
    /// Fast-channel overlay: peer entries that are not rejected and not yet drained by the
    /// order's canon. An applied entry stays, reopened, only while
    /// <c>ShouldKeepAppliedUntilCanon</c> holds.
    /// </summary>
    public static IReadOnlyDictionary<string, OrderOverlay.Patch> FastChannelPatches(
        IReadOnlyList<CommandRecord> own,
        IReadOnlyList<LanEntry> lan,
        string selfOrigin,
        bool cloudOnline,
        long nowMs,
        IReadOnlyDictionary<string, LanFastChannel.OrderCanonInput>? canonByOrder = null,
        IReadOnlyDictionary<string, long>? arrivedAtByOp = null,
        IReadOnlySet<string>? included = null,
        long reconcileGraceMs = 15_000) {
        if (included is { Count: > 0 }) {
            own = own.Where(r => !included.Contains(r.OperationId)).ToList();
        }

        var records = new List<LanEntry>();
        foreach (var entry in lan) {
            // Own-origin entries are skipped here. Records would drop them anyway.
            if (entry.Origin == selfOrigin || (included is { Count: > 0} && included.Contains(entry.OperationId))) {
                continue;
            }

            if (entry.State == LanEntryState.Rejected) {
                continue;
            }

            // Non-order routes get no canon, so they are never drained by one and pass on to the
            // state checks.
            var orderId = SignalRoutes.Parse(entry.Route) is SignalRoutes.Route.Order order
                ? order.OrderId.ToUpperInvariant()
                : null;
            LanFastChannel.OrderCanonInput? canon = null;
            if (orderId is not null && canonByOrder is not null) {
                canonByOrder.TryGetValue(orderId, out canon);
            }

            // This check runs before the state check, so a drained entry is dropped whatever its
            // state.
            if (canon?.AppliedOperationIds.Contains(entry.OperationId) == true) {
                continue; // this applier already drained the durable effect
            }
            var arrivedAt = arrivedAtByOp is not null && arrivedAtByOp.TryGetValue(entry.OperationId, out var r2c)
                ? r2c
                : entry.CreatedAtMs; // an un-stamped op falls back to its creation time
            if (entry.State == LanEntryState.Applied) {
                if (LanFastChannel.ShouldKeepAppliedUntilCanon(
                        entry, arrivedAt, nowMs, canon, cloudOnline, reconcileGraceMs)) {
                    // The entry is re-marked Open because Records admits only open entries. Left
                    // as Applied, it would be filtered out there.
                    records.Add(entry with { State = LanEntryState.Open });
                }

                continue;
            }

            records.Add(entry);
        }

        // If every peer entry was filtered out, the result is the same as Patches with no peer
        // input.
        return records.Count == 0
            ? OrderOverlay.Pending(own)
            : OrderOverlay.Pending(Records(own, records, selfOrigin), true);
    }
}
