/*
 * Loads a catalog of screen rows and element-to-row ownership once, on first use, from an embedded
 * JSON resource, and uses it to order element ids within each row. Each row carries a list of
 * default element ids. RowOrder merges an owner's saved order ahead of those defaults, and Arrange
 * rewrites a drawn sequence so that a row's members follow that merged order while staying in the
 * positions the row already occupies.
 */
using System.Text.Json.Nodes;
namespace Garvora.Pos.Catalog;
public static class PosScreenBlocks
{
    private static readonly Lazy<(IReadOnlyList<PosScreenRow>, IReadOnlyDictionary<string, string>)> Catalog = new(Load);
    public static IReadOnlyList<PosScreenRow> Rows => Catalog.Value.Item1;
    public static PosScreenRow? Row(string rowId) => Rows.FirstOrDefault(r => r.Id == rowId);
    public static PosScreenRow? RowOf(string elementId)
    {
        // An element is placed in a row only if the catalog maps it to that row and the row's
        // defaults also list it; otherwise the result is null.
        return Catalog.Value.Item2.TryGetValue(elementId, out var rowId)
            && Row(rowId) is { } row
            && row.Defaults.Contains(elementId)
            ? row : null;
    }
    /// <summary>
    /// Owner ids that belong to the row come first, each only once, followed by the remaining
    /// defaults in default order. Ids not in the row are dropped. For example, defaults [a,b,c]
    /// with owner [c,x,a,c] give [c,a,b]. An unknown row gives an empty list.
    /// </summary>
    public static IReadOnlyList<string> RowOrder(IReadOnlyList<string>? owner, string rowId)
    {
        var row = Row(rowId);
        if (row is null)
        {
            return Array.Empty<string>();
        }
        var ordered = new List<string>(row.Defaults.Count);
        foreach (var id in owner ?? Array.Empty<string>())
        {
            if (row.Defaults.Contains(id) && !ordered.Contains(id))
            {
                ordered.Add(id);
            }
        }
        foreach (var id in row.Defaults)
        {
            if (!ordered.Contains(id))
            {
                ordered.Add(id);
            }
        }
        return ordered;
    }
    public static IReadOnlyList<string> RowOrder(PosScreenLayoutPart? part, string rowId)
        => RowOrder(part?.RowOrder?.GetValueOrDefault(rowId), rowId);
    public static IReadOnlyList<string> Arrange(PosScreenView view, IEnumerable<string> drawn)
        => Arrange(view.RowOrder, drawn);
    public static IReadOnlyList<string> Arrange(PosScreenLayoutPart part, IEnumerable<string> drawn)
        => Arrange(row => part.RowOrder?.GetValueOrDefault(row), drawn);
    /// <summary>
    /// Only which member sits in each row slot changes. For example, drawn [a,z,b,c] with defaults
    /// [a,b,c] and owner [c,a] gives slots 0,2,3 and placed [c,a,b], so the result is [c,z,a,b].
    /// </summary>
    private static IReadOnlyList<string> Arrange(Func<string, IReadOnlyList<string>?> ownerOf,
        IEnumerable<string> drawn)
    {
        var ids = drawn.ToList();
        foreach (var row in Rows)
        {
            var owner = ownerOf(row.Id);
            // Rows with no saved order keep their drawn sequence.
            if (owner is not { Count: > 0 })
            {
                continue;
            }
            var slots = new List<int>();
            for (var k = 0; k < ids.Count; k++)
            {
                if (row.Defaults.Contains(ids[k]))
                {
                    slots.Add(k);
                }
            }
            if (slots.Count < 2)
            {
                continue; // nothing drawn, or a single control that cannot be re-sequenced
            }
            var occupants = slots.Select(i => ids[i]).ToHashSet(StringComparer.Ordinal);
            var placed = RowOrder(owner, row.Id).Where(occupants.Contains).ToList();
            // When the drawn list repeats an id, placed is shorter than slots, and the extra slots
            // keep their drawn values.
            for (var k = 0; k < slots.Count && k < placed.Count; k++)
            {
                ids[slots[k]] = placed[k];
            }
        }
        return ids;
    }
    private static (IReadOnlyList<PosScreenRow>, IReadOnlyDictionary<string, string>) Load()
    {
        var rows = new List<PosScreenRow>();
        var owners = new Dictionary<string, string>(StringComparer.Ordinal);
        JsonObject? root;
        try
        {
            // A missing resource or JSON that is not an object leaves root null, which yields an
            // empty catalog.
            using var stream = typeof(PosScreenCatalog).Assembly.GetManifestResourceStream("Garvora.Pos.screen-elements.json");
            root = stream is null ? null : JsonNode.Parse(stream) as JsonObject;
        }
        catch (System.Text.Json.JsonException)
        {
            root = null;
        }
        foreach (var n in (root?["zones"] as JsonArray) ?? new JsonArray())
        {
            // Only zones that have a string id and an order of "rows" contribute rows.
            if (n is not JsonObject zone || Str(zone, "id") is not { } zoneId || Str(zone, "order") != "rows")
            {
                continue;
            }
            if (zone["rows"] is not JsonObject zoneRows)
            {
                continue;
            }
            foreach (var entry in zoneRows)
            {
                var rowId = entry.Key;
                var node = entry.Value;
                // The first zone to declare a row id wins, and later duplicates of that id are
                // ignored.
                if (rows.All(r => r.Id != rowId))
                {
                    rows.Add(new PosScreenRow(rowId, zoneId, Strings(node)));
                }
            }
        }
        foreach (var n in (root?["elements"] as JsonArray) ?? new JsonArray())
        {
            if (n is not JsonObject element || Str(element, "id") is not { } id || Str(element, "row") is not { } rowId)
            {
                continue;
            }
            // A repeated element id keeps the first row it was given.
            owners.TryAdd(id, rowId);
        }
        return (rows, owners);
    }
    private static string? Str(JsonObject o, string key)
        => o[key] is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String ? v.GetValue<string>() : null;
    private static List<string> Strings(JsonNode? n)
        => n is JsonArray a
            ? a.Select(x => x is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String ? v.GetValue<string>() : null).OfType<string>().Distinct().ToList()
            : new List<string>();
}
