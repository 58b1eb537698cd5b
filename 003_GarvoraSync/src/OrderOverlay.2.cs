using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Garvora.Core.Json;
using Garvora.Core.Models;

namespace Garvora.Sync;

/// <summary>
/// The order entity's live view: queued pushes over the canon, folded per order
/// by the SAME transition rules the server applies.
/// </summary>
public static class OrderOverlay
{
    /// <summary>Live commands only — committed/rejected/superseded/dismissed/failed are folded in canon.</summary>
    private static readonly HashSet<CommandState> Live = [
        CommandState.Pending, CommandState.Submitted, CommandState.Uncertain];

    public sealed record Patch(string OrderId, string DomainFolder)
    {
        public string? LocationId { get; init; }
        public string? Status { get; init; }
        public string? KitchenStatus { get; init; }
        /// <summary>lineId (or "idx-N") → WorkflowStatus, latest change wins.</summary>
        public IReadOnlyDictionary<string, string> Lines { get; init; } = new Dictionary<string, string>();
        public bool HandedOver { get; init; }
        public bool Created { get; init; }
        public JsonObject? CreatePayload { get; init; }
        public IReadOnlyList<string> OperationIds { get; init; } = [];
    }

    /// <summary>Fold every live order.* command per order, in queue order.
    /// <paramref name="monotonic"/> = the tolerant fold: a status only moves along allowed
    /// transitions (with the ready → in_progress kitchen allowance) and line statuses move
    /// forward along the kitchen chain. false = patch-verbatim.</summary>
    public static IReadOnlyDictionary<string, Patch> Pending(IEnumerable<CommandRecord> records, bool monotonic = false)
    {
        // Insertion order is kept, so callers that enumerate the patches see orders in the order
        // their first live command was queued.
        var patches = new OrderedDictionary<string, Patch>(StringComparer.Ordinal);
        // Commands fold in Seq order; a later status or line change overwrites an earlier one for
        // the same order.
        foreach (var r in records.OrderBy(r => r.Seq))
        {
            if (!Live.Contains(r.State) || r.IsQuarantined) continue;
            if (SignalRoutes.Parse(r.Route) is not SignalRoutes.Route.Order ro) continue;
            var p = CopyJson.Object(r.PayloadJson);
            if (p == null) continue;
            // Keys are upper-cased so route ids differing only in case fold into one patch;
            // callers must upper-case before lookup.
            var key = ro.OrderId.ToUpperInvariant();
            patches.TryGetValue(key, out var cur);
            cur ??= new Patch(key, ro.DomainFolder);
            cur = cur with { OperationIds = [.. cur.OperationIds, r.OperationId] };
            var loc = Autonomy.V2Wire.LooksLike(r.EnvelopeJson)
                ? Autonomy.V2Wire.LocationId(r.EnvelopeJson)
                : JsonText.Str(CopyJson.Object(r.EnvelopeJson)?["scope"] as JsonObject, "locationId");
            // The first command that carries a location fixes it; later envelopes never move the
            // order.
            if (cur.LocationId is null && loc is { Length: > 0 }) cur = cur with { LocationId = loc };

            if (ro.Action == "create")
            {
                cur = cur with { Created = true, CreatePayload = p };
                // In the tolerant fold a create after other changes only sets status when the move
                // from the current status is allowed.
                if (JsonText.Str(p, "status") is { } cs && (!monotonic || cur.Status is null || Allowed(cur.Status, cs)))
                    cur = cur with { Status = cs };
                patches[key] = cur;
                continue;
            }
            var ics = p["itemChanges"] as JsonArray;
            var lines = new Dictionary<string, string>(cur.Lines, StringComparer.Ordinal);
            foreach (var node in ics ?? new JsonArray())
            {
                if (node is not JsonObject ic || JsonText.Str(ic, "workflowStatus") is not { } w) continue;
                // Lines without a lineId fall back to their position, e.g. index 2 becomes
                // "idx-2"; a change with neither is dropped.
                var key2 = JsonText.Str(ic, "lineId") ?? (CopyJson.Int(ic["index"]) is { } idx ? $"idx-{idx}" : null);
                if (key2 != null)
                    lines[key2] = monotonic && lines.TryGetValue(key2, out var prev)
                        ? SyncMerge.LineStatusNext(prev, w) : w;
            }
            cur = cur with { Lines = lines };
            if (JsonText.Str(p, "status") is { } st)
            {
                // A change with item changes is a kitchen-side update, so it is checked against
                // the kitchen status first; a plain status change is checked against the order
                // status first.
                var current = ics is null ? cur.Status ?? cur.KitchenStatus : cur.KitchenStatus ?? cur.Status;
                // Ready may fall back to in_progress only on a kitchen-side change, so a reopened
                // line can pull the order back.
                if (!monotonic || current is null || Allowed(current, st)
                    || (ics is not null && Norm(current) == "ready" && Norm(st) == "in_progress"))
                    cur = ics is null ? cur with { Status = st, KitchenStatus = null }
                                      : cur with { KitchenStatus = st, Status = monotonic ? st : cur.Status };
            }
            if (IsTrue(p["handedOver"])) cur = cur with { HandedOver = true };
            patches[key] = cur;
        }
        return patches;
    }

    /// <summary>canon status + this patch, re-folded: the patch's status wins only where the
    /// transition from canon is allowed.</summary>
    public static string RebaseStatus(string canon, Patch? patch)
    {
        if (patch is null) return canon;
        // The order status is tried before the kitchen status; either one wins only if canon can
        // legally move to it.
        if (patch.Status is { } s && Allowed(canon, s)) return Norm(s);
        if (patch.KitchenStatus is { } k && (Allowed(canon, k) ||
            (Norm(canon) == "ready" && Norm(k) == "in_progress"))) return Norm(k);
        return canon;
    }

    /// <summary>per-line: keep whichever of stored/mine is newest by the kitchen chain.</summary>
    public static string RebaseLine(string canon, string? mine)
    {
        if (mine is null) return canon;
        // An unranked or unknown local status is taken as is, and a missing canon value yields to
        // the local one.
        if (string.IsNullOrEmpty(canon) || SyncMerge.LineRank(mine) < 0) return Norm(mine);
        // An unranked canon value is kept rather than pushed along a chain it is not on.
        if (SyncMerge.LineRank(canon) < 0) return Norm(canon);
        // both known: derived = canon, then the transition path — kitchen-side monotonic.
        return SyncMerge.LineStatusNext(canon, mine);
    }

    /// <summary>queued creates with no canon row yet.</summary>
    public static IReadOnlyList<Patch> CreatedNotInCanon(IReadOnlyDictionary<string, Patch> patches,
        IReadOnlySet<string> canonIds) =>
        patches.Values.Where(p => p.Created && !canonIds.Contains(p.OrderId)).ToList();

    internal static string Norm(string s) => s.Trim().ToLowerInvariant();
    /// <summary>
    /// The transition is checked with full rights and a zero clock, so only the state graph
    /// decides.
    /// </summary>
    internal static bool Allowed(string cur, string next) =>
        SyncMerge.Transition(cur, next, 0L, SyncMerge.Rights.All) == null;

    /// <summary>
    /// Both a JSON true and the string "true" count; any other value, including a missing one, is
    /// false.
    /// </summary>
    private static bool IsTrue(JsonNode? n) => n is JsonValue v
        && (v.GetValueKind() == System.Text.Json.JsonValueKind.True
            || (v.GetValueKind() == System.Text.Json.JsonValueKind.String
                && v.GetValue<string>() == "true"));
}
