/*
 * Builds an optimistic per-order overlay from queued command records and merges it over canonical
 * server state. Pending replays live, unquarantined order commands in Seq order and folds each
 * payload into one immutable Patch per upper-cased order id. RebaseStatus and RebaseLine then
 * combine a patch's statuses with canonical values, using the same transition rules from
 * SyncMerge. CreatedNotInCanon picks the locally created orders that the canonical set does not
 * yet contain.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Sync.Autonomy;
using static Garvora.Sync.SyncMerge;

namespace Garvora.Sync;

public static class OrderOverlay
{
    /// <summary>
    /// Only records in these states still count toward the overlay.
    /// </summary>
    static readonly HashSet<CommandState> Live =
        [CommandState.Pending, CommandState.Submitted, CommandState.Uncertain];

    /// <summary>
    /// Accumulated local changes for one order. Each record produces a new copy through `with`, and
    /// the constructor and Deconstruct give it positional-style construction.
    /// </summary>
    public sealed record Patch
    {
        public string OrderId { get; init; }
        public string DomainFolder { get; init; }
        public string? LocationId { get; init; }
        public string? Status { get; init; }
        public string? KitchenStatus { get; init; }
        public IReadOnlyDictionary<string, string> Lines { get; init; } =
            new Dictionary<string, string>();
        public bool HandedOver { get; init; }
        public bool? WaiterCallActive { get; init; }
        public IReadOnlyList<JsonObject> AddedItems { get; init; } = Array.Empty<JsonObject>();
        public bool Created { get; init; }
        public JsonObject? CreatePayload { get; init; }
        public IReadOnlyList<string> OperationIds { get; init; } = Array.Empty<string>();

        public Patch(string OrderId, string DomainFolder) => (this.OrderId, this.DomainFolder) = (OrderId, DomainFolder);

        public void Deconstruct(out string OrderId, out string DomainFolder) =>
            (OrderId, DomainFolder) = (this.OrderId, this.DomainFolder);
    }

    /// <summary>
    /// When monotonic is true, a status change is kept only if SyncMerge allows the transition.
    /// Otherwise the latest record simply wins.
    /// </summary>
    public static IReadOnlyDictionary<string, Patch> Pending(IEnumerable<CommandRecord> records,
        bool monotonic = false)
    {
        // Insertion order follows each order's first record in Seq order, and CreatedNotInCanon
        // keeps that order.
        var result = new OrderedDictionary<string, Patch>(StringComparer.Ordinal);
        foreach (var rec in records.OrderBy(r => r.Seq))
        {
            if (!Live.Contains(rec.State) || rec.IsQuarantined) continue;
            if (SignalRoutes.Parse(rec.Route) is not SignalRoutes.Route.Order route) continue;
            var body = CopyJson.Object(rec.PayloadJson);
            if (body is null) continue;
            // Upper-casing merges ids that differ only in case into one patch.
            var id = route.OrderId.ToUpperInvariant();
            if (!result.TryGetValue(id, out var patch))
                patch = new Patch(id, route.DomainFolder);
            patch = patch with { OperationIds = [.. patch.OperationIds, rec.OperationId] };
            // v2 envelope scope
            var scope = V2Wire.LooksLike(rec.EnvelopeJson)
                ? V2Wire.LocationId(rec.EnvelopeJson)
                : JsonText.Str(CopyJson.Object(rec.EnvelopeJson)?["scope"] as JsonObject, "locationId");
            // The first non-empty scope wins, and later records cannot move the order to another
            // location.
            if (patch.LocationId is null && !string.IsNullOrEmpty(scope))
                patch = patch with { LocationId = scope };

            if (route.Action == "create")
            {
                patch = patch with { Created = true, CreatePayload = body };
                if (JsonText.Str(body, "status") is { } st
                    && (!monotonic || patch.Status is null || Allowed(patch.Status, st)))
                    patch = patch with { Status = st };
                // A create record stops here, so any itemChanges, handedOver or appendItems in its
                // body are not applied.
                result[id] = patch;
                continue;
            }

            if (body["itemChanges"] is JsonArray ics)
            {
                var lines = new Dictionary<string, string>(patch.Lines, StringComparer.Ordinal);
                foreach (var change in ics)
                {
                    if (change is not JsonObject obj) continue;
                    if (JsonText.Str(obj, "workflowStatus") is not { } ws) continue;
                    // Lines without a lineId are keyed by their index, so index 2 becomes "idx-2".
                    // A change with neither key is dropped.
                    var lineId = JsonText.Str(obj, "lineId")
                                 ?? (CopyJson.Int(obj["index"]) is { } i ? $"idx-{i}" : null);
                    if (lineId is not null)
                        lines[lineId] = monotonic && lines.TryGetValue(lineId, out var cur)
                            ? LineStatusNext(cur, ws)
                            : ws;
                }
                patch = patch with { Lines = lines };
            }
            if (JsonText.Str(body, "status") is { } os)
            {
                // A status that arrives with itemChanges is a kitchen status, so it is checked
                // against the last kitchen status first. For example, with Status null and
                // KitchenStatus "ready", a plain status update is checked against "ready".
                var baseStatus = body["itemChanges"] is null
                    ? patch.Status ?? patch.KitchenStatus
                    : patch.KitchenStatus ?? patch.Status;
                // When a status comes with item changes, it may step back from ready to
                // in_progress even though Allowed rejects that move.
                if (!monotonic || baseStatus is null || Allowed(baseStatus, os)
                    || (body["itemChanges"] is not null &&
                        Norm(baseStatus) == "ready" && Norm(os) == "in_progress"))
                {
                    // A plain status update clears KitchenStatus. A kitchen update changes Status
                    // too only in monotonic mode.
                    patch = body["itemChanges"] is null
                        ? patch with { Status = os, KitchenStatus = null }
                        : patch with
                        {
                            KitchenStatus = os,
                            Status = monotonic ? os : patch.Status
                        };
                }
            }
            if (IsTrue(body["handedOver"])) patch = patch with { HandedOver = true };
            // The boolean waiterCallActive takes precedence. waiterCall is read only when the
            // first key is not a boolean.
            if (body["waiterCallActive"] is JsonValue wj &&
                wj.GetValueKind() is JsonValueKind.True or JsonValueKind.False)
                patch = patch with { WaiterCallActive = wj.GetValueKind() == JsonValueKind.True };
            else if (body["waiterCall"] is JsonValue wc &&
                     wc.GetValueKind() is JsonValueKind.True or JsonValueKind.False)
                patch = patch with { WaiterCallActive = wc.GetValueKind() == JsonValueKind.True };
            if (body["appendItems"] is JsonArray ais && ais.Count > 0)
            {
                // Items are deep-cloned before being stored, so the patch does not share nodes
                // with the record's payload.
                var added = new List<JsonObject>(patch.AddedItems);
                foreach (var a in ais)
                    if (a is JsonObject ao) added.Add((JsonObject)ao.DeepClone());
                patch = patch with { AddedItems = added };
            }
            result[id] = patch;
        }
        return result;
    }

    // MARK: – Rebase

    public static string? RebaseStatus(string canon, Patch? patch)
    {
        // With a patch, the local Status wins if canon can move to it. Otherwise KitchenStatus is
        // tried, including the ready to in_progress exception. If neither applies, canon stands.
        if (patch is null) return canon;
        if (patch.Status is { } s && Allowed(canon, s)) return Norm(s);
        if (patch.KitchenStatus is { } k)
        {
            if (Allowed(canon, k)) return Norm(k);
            if (Norm(canon) == "ready" && Norm(k) == "in_progress") return "in_progress";
        }
        return canon;
    }

    internal static string? Norm(string? s) => s?.Trim().ToLowerInvariant();
    /// <summary>
    /// Checks the transition with zero paid amount and all rights, so only the status graph
    /// decides. A null result from Transition means the move is allowed.
    /// </summary>
    internal static bool Allowed(string? cur, string next)
        => Transition(cur, next, paidMinor: 0L, rights: SyncMerge.Rights.All) is null;

    /// <summary>
    /// A local value with no rank overrides canon. Otherwise an unranked canon is kept, and two
    /// ranked values resolve through LineStatusNext.
    /// </summary>
    public static string? RebaseLine(string? canon, string? mine)
    {
        if (mine is null) return canon;
        if (string.IsNullOrEmpty(canon)) return Norm(mine);
        if (LineRank(mine) < 0) return Norm(mine);
        if (LineRank(canon) < 0) return Norm(canon);
        return LineStatusNext(canon, mine);
    }

    /// <summary>
    /// OrderIds here are upper-case, so canonIds must hold matching upper-case ids.
    /// </summary>
    public static IReadOnlyList<Patch> CreatedNotInCanon(
        IReadOnlyDictionary<string, Patch> patches, IReadOnlySet<string> canonIds)
        => patches.Values.Where(p => p.Created && !canonIds.Contains(p.OrderId)).ToList();

    /// <summary>
    /// Accepts a JSON true or the exact string "true". Values like "True" or 1 do not count.
    /// </summary>
    static bool IsTrue(JsonNode? n) =>
        n is JsonValue v && (v.GetValueKind() == JsonValueKind.True
                             || (v.GetValueKind() == JsonValueKind.String
                                 && v.GetValue<string>() == "true"));
}
