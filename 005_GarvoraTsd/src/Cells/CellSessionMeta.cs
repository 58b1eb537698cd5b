/*
 * Holds one cell-scan session's local state and converts it to and from a JSON object for the
 * operational store. Null collections read back as empty through the LineList, ScopeList and
 * Closed accessors, which ToJson uses when writing. ToJson always writes the id, kind, lines and
 * both timestamps, and writes the other fields only when present. Parse requires sessionId and
 * kind.
 */
using System.Text.Json.Nodes;

namespace Garvora.Tsd.Cells;

/// <summary>The cell-scan session meta (local, not fiscal).</summary>
public sealed record CellSessionMeta(
    string SessionId,
    string Kind,
    IReadOnlyList<CellLine>? Lines = null,
    IReadOnlyList<string>? ScopeCells = null,
    JsonObject? StartStock = null,
    long StartAtMs = default,
    IReadOnlySet<string>? ClosedCells = null,
    long UpdatedAtMs = default)
{
    /// <summary>Requested lines (takeaway/putaway session).</summary>
    public IReadOnlyList<CellLine> LineList => Lines ?? [];

    /// <summary>Scope cells (stocktaking session).</summary>
    public IReadOnlyList<string> ScopeList => ScopeCells ?? [];

    /// <summary>Setor-level-closed cells (stocktaking session).</summary>
    public IReadOnlySet<string> Closed => ClosedCells ?? new HashSet<string>();

    /// <summary>Serialize to the operational store's JSON shape.</summary>
    public JsonObject ToJson()
    {
        var o = new JsonObject
        {
            ["sessionId"] = SessionId,
            ["kind"] = Kind,
            ["lines"] = new JsonArray([.. LineList.Select(l => (JsonNode?)l.ToJson())]),
        };
        if (ScopeList.Count > 0)
            o["scopeCells"] = new JsonArray([.. ScopeList.Select(c => (JsonNode?)c)]);
        // Cloned because a JsonNode can have only one parent, and attaching the record's own node
        // could throw or alias it.
        if (StartStock is not null) o["startStock"] = StartStock.DeepClone();
        o["startAtMs"] = StartAtMs;
        // Ordinal sorting makes the output stable whatever the set's order: {"C-10","C-02"} is
        // written as ["C-02","C-10"].
        if (Closed.Count > 0)
            o["closedCells"] = new JsonArray([.. Closed.Order(StringComparer.Ordinal).Select(c => (JsonNode?)c)]);
        o["updatedAtMs"] = UpdatedAtMs;
        return o;
    }

    /// <summary>Parse from the operational store's JSON shape.</summary>
    public static CellSessionMeta? Parse(JsonObject o)
    {
        // A missing sessionId or kind rejects the whole session.
        if (TsdJson.Str(o, "sessionId") is not { } id || TsdJson.Str(o, "kind") is not { } kind)
            return null;
        var lines = new List<CellLine>();
        // Entries that are not objects, or that CellLine.Parse rejects, are skipped, so one bad
        // line does not discard the session.
        if (TsdJson.Arr(o, "lines") is { } arr)
            foreach (var n in arr)
                if (n is JsonObject lo && CellLine.Parse(lo) is { } l) lines.Add(l);
        // Missing timestamps become 0, and startStock is cloned out of its parent object.
        return new CellSessionMeta(
            id, kind,
            lines,
            TsdJson.Strings(TsdJson.Arr(o, "scopeCells")) is { } sc ? sc : null,
            TsdJson.Obj(o, "startStock")?.DeepClone() as JsonObject,
            (long?)TsdJson.Num(o, "startAtMs") ?? default,
            TsdJson.Strings(TsdJson.Arr(o, "closedCells"))!.ToHashSet(StringComparer.Ordinal),
            (long?)TsdJson.Num(o, "updatedAtMs") ?? default);
    }
}
