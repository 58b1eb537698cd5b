/*
 * Pick list document that can be written to and read back from a JSON object. ToJson writes every
 * field through the TsdJson helpers, and Parse reads them back. Parse tolerates missing arrays and
 * skips entries that fail to parse. It sorts lines by route and places by place number, and fills
 * in counts and HasEvents from what it actually read. PlaceLabel uses a stored label when one
 * exists and otherwise builds one from PlacePrefix, the list Id and the place number.
 */
namespace Garvora.Tsd.Picking;

/// <summary>Pick list document. <para><see cref="Rev"/> is the document revision.</para></summary>
public sealed record PickList(
    string Id,
    string WarehouseId,
    PickStatus Status,
    IReadOnlyList<PickOrderRef> Orders,
    IReadOnlyList<PickLine> Lines,
    IReadOnlyList<string> Pickers,
    IReadOnlyList<PickEvent> Events,
    IReadOnlyList<PickPlace>? Places = null,
    IReadOnlyDictionary<int, string>? PlaceLabels = null,
    PickProgress? Progress = null,
    long Rev = 0,
    string? CreatedAt = null,
    string? UpdatedAt = null,
    string? TaskId = null,
    string? Note = null,
    int LinesCount = 0,
    int PlacesCount = 0,
    bool HasEvents = true,
    bool CanManage = false)
{
    /// <summary>
    /// A null Places becomes an empty list, so callers can enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<PickPlace> PlaceList => Places ?? [];
    /// <summary>
    /// When PlaceLabels is null, each read returns a new empty dictionary.
    /// </summary>
    public IReadOnlyDictionary<int, string> Labels => PlaceLabels ?? new Dictionary<int, string>();
    public const string PlacePrefix = "TSDP:";

    /// <summary>Label string for a place — <c>TSDP:&lt;pickId&gt;:&lt;placeNo&gt;</c> unless a label is given.</summary>
    public string PlaceLabel(int no) => Labels.GetValueOrDefault(no) ?? $"{PlacePrefix}{Id}:{no}";

    /// <summary>
    /// Joins order labels with ", ". For example, orders labelled "A" and "B" give "A, B", and no
    /// orders give an empty string.
    /// </summary>
    public string OrdersLabel => string.Join(", ", Orders.Select(o => o.Label));

    /// <summary>
    /// Events are written as null rather than an empty array when HasEvents is false. Progress is
    /// written as null when absent.
    /// </summary>
    public System.Text.Json.Nodes.JsonObject ToJson()
    {
        // JSON object keys must be strings, so integer place numbers are formatted with the
        // invariant culture. For example, place 3 becomes the key "3", and Parse reads it back as
        // an integer.
        var placeLabels = new System.Text.Json.Nodes.JsonObject();
        foreach (var (k, v) in Labels)
            placeLabels[k.ToString(System.Globalization.CultureInfo.InvariantCulture)] = v;
        return TsdJson.Obj(
            ("id", (System.Text.Json.Nodes.JsonNode?)Id),
            ("warehouseId", WarehouseId),
            ("status", PickStatuses.Wire(Status)),
            ("orders", new System.Text.Json.Nodes.JsonArray(Orders.Select(o => (System.Text.Json.Nodes.JsonNode)TsdJson.Obj(
                ("orderId", o.OrderId), ("domain", o.Domain), ("orderNumber", o.OrderNumber),
                ("customerName", o.CustomerName), ("orderType", o.OrderType))).ToArray())),
            ("lines", new System.Text.Json.Nodes.JsonArray(Lines.Select(l => (System.Text.Json.Nodes.JsonNode)TsdJson.Obj(
                ("lineId", l.LineId), ("orderId", l.OrderId), ("productId", l.ProductId), ("qty", TsdJson.Number(l.Qty)),
                ("unit", l.Unit), ("cell", l.Cell), ("route", l.Route), ("name", l.Name), ("category", l.Category))).ToArray())),
            ("pickers", PickWire.Array(Pickers)),
            ("events", HasEvents
                ? new System.Text.Json.Nodes.JsonArray(Events.Select(e => (System.Text.Json.Nodes.JsonNode)e.ToJson()).ToArray())
                : null),
            ("places", new System.Text.Json.Nodes.JsonArray(PlaceList.Select(p => (System.Text.Json.Nodes.JsonNode)p.ToJson()).ToArray())),
            ("placeLabels", placeLabels),
            ("progress", Progress is { } pr
                ? (System.Text.Json.Nodes.JsonNode?)TsdJson.Obj(("lines", pr.Lines), ("done", pr.Done), ("pendingDecisions", pr.PendingDecisions),
                    ("required", TsdJson.Number(pr.Required)), ("covered", TsdJson.Number(pr.Covered)),
                    ("checkedLines", pr.CheckedLines))
                : null),
            ("rev", Rev), ("createdAt", CreatedAt), ("updatedAt", UpdatedAt), ("taskId", TaskId), ("note", Note),
            ("linesCount", LinesCount), ("placesCount", PlacesCount), ("canManage", CanManage));
    }

    /// <summary>
    /// Returns null when "id" is missing. A non-null canManage argument overrides the document's
    /// own "canManage" value.
    /// </summary>
    public static PickList? Parse(System.Text.Json.Nodes.JsonObject o, bool? canManage = null)
    {
        var id = TsdJson.Str(o, "id");
        if (id is null) return null;
        // Nodes that are not objects, or that PickLine.Parse rejects, are dropped by OfType. The
        // remaining lines are ordered by Route.
        var lines = (TsdJson.Arr(o, "lines") ?? new System.Text.Json.Nodes.JsonArray()).Select(n => PickLine.Parse(n as System.Text.Json.Nodes.JsonObject))
            .OfType<PickLine>().OrderBy(l => l.Route).ToList();
        // Unparseable places are dropped the same way, and the rest are ordered by PlaceNo.
        var places = (TsdJson.Arr(o, "places") ?? new System.Text.Json.Nodes.JsonArray()).Select(n => PickPlace.Parse(n as System.Text.Json.Nodes.JsonObject))
            .OfType<PickPlace>().OrderBy(p => p.PlaceNo).ToList();
        // Kept as the raw array so HasEvents can record whether an events array was found.
        var events = TsdJson.Arr(o, "events");
        var labels = new Dictionary<int, string>();
        var labelsObj = TsdJson.Obj(o, "placeLabels") ?? new System.Text.Json.Nodes.JsonObject();
        // Entries are skipped when the key is not an integer or the value has no content. For
        // example, "2":"X" sets labels[2] to "X", while a key of "a" is ignored.
        foreach (var (k, v) in labelsObj)
            if (int.TryParse(k, System.Globalization.CultureInfo.InvariantCulture, out var n) && v is System.Text.Json.Nodes.JsonValue jv && TsdJson.Content(jv) is { } s)
                labels[n] = s;
        // A missing warehouseId becomes "" and a missing rev becomes 0. The linesCount and
        // placesCount values fall back to the number of items parsed successfully. canManage comes
        // from the argument first, then the JSON, then false.
        return new PickList(
            id, TsdJson.Str(o, "warehouseId") ?? "", PickStatuses.FromWire(TsdJson.Str(o, "status")),
            (TsdJson.Arr(o, "orders") ?? new System.Text.Json.Nodes.JsonArray()).Select(n => PickOrderRef.Parse(n as System.Text.Json.Nodes.JsonObject)).OfType<PickOrderRef>().ToList(),
            lines, TsdJson.Strings(TsdJson.Arr(o, "pickers")),
            (events ?? new System.Text.Json.Nodes.JsonArray()).Select(n => PickEvent.Parse(n as System.Text.Json.Nodes.JsonObject)).OfType<PickEvent>().ToList(),
            places, labels, PickProgress.Parse(TsdJson.Obj(o, "progress")),
            TsdJson.Long(o, "rev") ?? 0,
            TsdJson.Str(o, "createdAt"),
            TsdJson.Str(o, "updatedAt"),
            TsdJson.Str(o, "taskId"),
            TsdJson.Str(o, "note"),
            TsdJson.Int(o, "linesCount") ?? lines.Count,
            TsdJson.Int(o, "placesCount") ?? places.Count,
            events is not null,
            canManage ?? TsdJson.Bool(o, "canManage") ?? false);
    }
}
