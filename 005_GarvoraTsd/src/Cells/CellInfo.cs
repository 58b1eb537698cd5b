using System.Text.Json.Nodes;

namespace Garvora.Tsd.Cells;

/// <summary>
/// A storage cell. The code splits on <c>-</c>, the prefix (first segment)
/// being the <b>zone</b>. <b>type</b> is <c>"storage"</c> or <c>"pick"</c>.
/// <b>routeOrder</b> is the route sequence (lower = earlier).
/// </summary>
public sealed record CellInfo(
    string Code,
    string Zone,
    string Type = CellInfo.TypeStorage,
    double? Capacity = null,
    int? RouteOrder = null,
    bool Archived = false)
{
    public const string TypeStorage = "storage";
    public const string TypePick = "pick";

    /// <summary>
    /// Parses one cell row; zone falls back to the code's prefix, type to "storage",
    /// a non-positive capacity to none. Null when the row has no code.
    /// </summary>
    public static CellInfo? Parse(JsonObject o)
    {
        // A row without a code yields null, so callers must skip nulls rather than expect one cell
        // per row.
        var code = TsdJson.Str(o, "code");
        if (code == null) return null;
        var capacity = TsdJson.Num(o, "capacity");
        // A missing zone takes the text before the first dash: "WH-01" gives "WH", and a code with
        // no dash is its own zone.
        return new CellInfo(
            Code: code,
            Zone: TsdJson.Str(o, "zone") ?? (code.IndexOf('-') is var i and >= 0 ? code[..i] : code),
            Type: TsdJson.Str(o, "type") ?? TypeStorage,
            Capacity: capacity is > 0 ? capacity : null,
            RouteOrder: TsdJson.Int(o, "routeOrder"),
            Archived: TsdJson.Bool(o, "archived") == true);
    }

    /// <summary>The cell types that take putaway.</summary>
    public static IReadOnlySet<string> PutawayTypes { get; } =
        new HashSet<string>([TypeStorage, TypePick], StringComparer.Ordinal);
}
