/*
 * Decodes one session object from the sessions listing into an immutable record. Parse turns away
 * objects without a recognised id, kind and status. It then folds the totals array into per-key
 * sums and the participants array into a list of subs, and gives absent scalar fields defaults or
 * null.
 */
using System.Text.Json.Nodes;

namespace Garvora.Tsd;

/// One row of GET /api/tsd/sessions.
public sealed record TsdSessionSummary(
    string Id,
    string WarehouseId,
    TsdOperationKind Kind,
    TsdSessionStatus Status,
    long Rev = 0,
    string? CreatedAt = null,
    string? CreatedBySub = null,
    string? UpdatedAt = null,
    int? LinesCount = null,
    IReadOnlyList<string>? Participants = null,
    string? TaskId = null,
    IReadOnlyDictionary<string, double>? Totals = null)
{
    /// <summary>
    /// When Totals is null, a new empty dictionary is built on each read, so callers never get
    /// null.
    /// </summary>
    public IReadOnlyDictionary<string, double> TotalsMap => Totals ?? new Dictionary<string, double>();

    /// Null when id, kind or status is missing or unknown.
    public static TsdSessionSummary? Parse(JsonObject o)
    {
        if (TsdJson.Str(o, "id") is not { } id
            || TsdOperationKinds.FromWire(TsdJson.Str(o, "kind")) is not { } kind
            || TsdSessionStatuses.FromWire(TsdJson.Str(o, "status")) is not { } status)
        {
            return null;
        }
        var basis = TsdJson.Obj(o, "basis");

        var totals = new Dictionary<string, double>();
        foreach (var item in TsdJson.Arr(o, "totals") ?? [])
        {
            if (item is not JsonObject t)
            {
                continue;
            }
            // The key is the productId, or else "?" plus unknownCode, so unknownCode "X12" gives
            // "?X12". Entries that have neither are skipped.
            var key = TsdJson.Str(t, "productId")
                ?? (TsdJson.Str(t, "unknownCode") is { } code ? "?" + code : null);
            if (key is not null)
            {
                // Repeated keys add up, and a missing qty counts as 0. Entries p1 qty 2 and p1 qty
                // 3 give totals["p1"] = 5.
                totals[key] = (totals.TryGetValue(key, out var sum) ? sum : 0) + (TsdJson.Num(t, "qty") ?? 0);
            }
        }

        // Participants that are not objects or have no string sub are dropped.
        var participants = new List<string>();
        foreach (var item in TsdJson.Arr(o, "participants") ?? [])
        {
            if (item is JsonObject p && TsdJson.Str(p, "sub") is { } sub)
            {
                participants.Add(sub);
            }
        }

        // LinesCount prefers linesCount and falls back to the length of the lines array, or null
        // when both are absent. TaskId is read only when basis.type is "task".
        return new TsdSessionSummary(
            Id: id,
            WarehouseId: TsdJson.Str(o, "warehouseId") ?? "",
            Kind: kind,
            Status: status,
            Rev: TsdJson.Long(o, "rev") ?? 0,
            CreatedAt: TsdJson.Str(o, "createdAt"),
            CreatedBySub: TsdJson.Str(TsdJson.Obj(o, "createdBy"), "sub"),
            UpdatedAt: TsdJson.Str(o, "updatedAt"),
            LinesCount: TsdJson.Int(o, "linesCount") ?? (TsdJson.Arr(o, "lines")?.Count),
            Participants: participants,
            TaskId: TsdJson.Str(basis, "type") == "task" ? TsdJson.Str(basis, "taskId") : null,
            Totals: totals);
    }
}
