using System.Text.Json;
using System.Text.Json.Serialization;
using Garvora.Core.Json;

namespace Garvora.Orders.Hall;

/// <summary>
/// The fixed vocabulary of <see cref="FloorElement.Kind"/> (iOS <c>FloorElement.kind</c>) — a
/// raw string on the wire, an enum only in code (see <c>Memory/decisions.md</c>). A kind is a
/// <i>suggestion</i>, not a contract: an unknown kind must render as a plain rectangle, never
/// break the plan (the app's vocabulary was designed for food halls, and other venues would
/// mangle it without this fallback).
/// </summary>
public static class FloorElementKind
{
    // table|room|bed are "bindable" — the iOS happy path rides away with their codeId on the
    // checkout receipt.
    public const string Table = "table";
    /// <summary>
    /// Room and bed are bindable like table, but draw on other layers: a room on 0 beneath
    /// everything, a bed on 2 with tables.
    /// </summary>
    public const string Room = "room";
    public const string Bed = "bed";

    /// <summary>
    /// From wall on, kinds are not bindable. Each still needs an entry in DefaultSizes to count as
    /// known.
    /// </summary>
    public const string Wall = "wall";
    public const string Door = "door";
    public const string Window = "window";
    public const string Bar = "bar";
    public const string Wc = "wc";
    public const string Kitchen = "kitchen";
    public const string Entrance = "entrance";
    public const string Stairs = "stairs";
    public const string Elevator = "elevator";
    public const string Plant = "plant";
    public const string Text = "text";

    /// <summary>The kinds that ride a spot away once bound (iOS happy-path checkout §7b;
    /// <c>CheckoutSheet.bindableKinds</c>). Keep this in lockstep with the iOS list — do not
    /// improve it (Memory: happy-path parity, do not improve).</summary>
    public static readonly IReadOnlySet<string> Bindable = new HashSet<string>
    {
        Table, Room, Bed,
    };

    /// <summary>
    /// These keys also build Known. A new kind must get a size here, or it is not known and falls
    /// back to the table size.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, (double W, double H)> DefaultSizes =
        new Dictionary<string, (double W, double H)>
        {
            [Table] = (2, 2),
            [Room] = (6, 5),
            [Bed] = (2, 3),
            [Wall] = (6, 0.5),
            [Door] = (1.5, 0.5),
            [Window] = (3, 0.5),
            [Bar] = (5, 1.5),
            [Wc] = (2.5, 2.5),
            [Kitchen] = (4, 3),
            [Entrance] = (2, 1),
            [Stairs] = (2, 3),
            [Elevator] = (2, 2),
            [Plant] = (1, 1),
            [Text] = (3, 1),
        };

    /// <summary>The kinds this version knows how to draw. Ordering bases must not fall back to a
    /// vocabulary entry for anything outside it — see <c>orders.md</c> → "Ordering".</summary>
    public static readonly IReadOnlySet<string> Known = new HashSet<string>(DefaultSizes.Keys);

    /// <summary>
    /// The lookup is case-sensitive. DefaultSize("sofa") and DefaultSize("Table") both give the
    /// table's (2, 2).
    /// </summary>
    public static (double W, double H) DefaultSize(string kind) =>
        DefaultSizes.TryGetValue(kind, out var value) ? value : DefaultSizes[Table];

    /// <summary>The iOS seat-and-space quality layer: rooms paint below everything, tables and
    /// beds on top. Lower draws first. Unknown kinds sit in the middle layer.</summary>
    public static int LayerOf(string kind) => kind switch
    {
        Room => 0,                 // decor under the equipment
        Table or Bed => 2,         // equipment
        _ => 1,                    // walls, stairs, plants, text — walls included
    };
}

/// <summary>
/// One placed thing on a floor plan — the element shape is <b>mother's contract</b> (iOS
/// <c>FloorElement</c>): a raw <c>kind</c> string so an unknown kind round-trips intact. Coordinates
/// are metres with the origin at the <b>top-left</b> and X growing right, Y growing down.
/// </summary>
public sealed record FloorElement : WireModel
{
    public string Id { get; set; } = "";

    /// <summary>
    /// Null or empty reads as table through ResolvedKind. The raw value is what gets written back,
    /// so an unknown kind survives a round trip.
    /// </summary>
    public string? Kind { get; set; }

    public double X { get; set; }

    public double Y { get; set; }

    /// <summary>iOS defaults an absent width/height to 2 m on a 2x2 snap grid.</summary>
    public double W { get; set; } = 2;

    /// <summary>
    /// These defaults apply only when the field is absent from the JSON, and they ignore kind. A
    /// wall read without a size becomes 2 × 2, not the 6 × 0.5 from DefaultSize.
    /// </summary>
    public double H { get; set; } = 2;

    /// <summary>Degrees; kept as authored, not normalised (iOS).</summary>
    public double? Rotation { get; set; }

    /// <summary>Visual hint only — <c>"rect"</c> turns a table rounded-rectangle. Never gates the
    /// happy path (iOS <c>FloorElement.Shape</c> doc).</summary>
    public string? Shape { get; set; }

    public int? Seats { get; set; }

    public string? Label { get; set; }

    /// <summary>
    /// An empty codeId counts as unbound, the same as a missing one.
    /// </summary>
    public string? CodeId { get; set; }

    public string? RoomTypeId { get; set; }

    /// <summary>Photos of what sits on the place in its <strong>current</strong> state — tenant's
    /// call and cache, same references as <c>GET /content/.../photo</c> (iOS
    /// <c>FloorElement.Photos</c>, device-recorded §7b).</summary>
    public List<string>? Photos { get; set; }

    /// <summary>The kind as every reader must take it — the iPhone's <c>FloorElement.kind</c>
    /// falls back to <c>table</c> when absent.</summary>
    [JsonIgnore]
    public string ResolvedKind => string.IsNullOrEmpty(Kind) ? FloorElementKind.Table : Kind;

    /// <summary>True when the editor knows how to draw the kind; everything else is a marked
    /// rectangle and never a reason to refuse the plan.</summary>
    [JsonIgnore]
    public bool IsKnownKind => FloorElementKind.Known.Contains(ResolvedKind);

    /// <summary>
    /// A kind-less element resolves to table, so it is bindable too.
    /// </summary>
    [JsonIgnore]
    public bool IsBindable => FloorElementKind.Bindable.Contains(ResolvedKind);

    /// <summary>A place that already names a spot in the shape the receipt reads — bindable kind
    /// plus a non-empty codeId.</summary>
    [JsonIgnore]
    public bool IsBoundPlace => IsBindable && !string.IsNullOrEmpty(CodeId);

    /// <summary>The layer this element draws on (<see cref="FloorElementKind.LayerOf"/>).</summary>
    [JsonIgnore]
    public int Layer => FloorElementKind.LayerOf(ResolvedKind);

    /// <summary>True for a table whose <c>shape</c> is anything but <c>"rect"</c> — an ellipse
    /// instead of a rounded rectangle (iOS <c>TableServer.isRoundTable</c>).</summary>
    [JsonIgnore]
    public bool IsRound => ResolvedKind == FloorElementKind.Table && Shape != "rect";
}

/// <summary>
/// One hall on the plan: a doc's <c>HallPlan</c>. Elements belong to the hall — a table in
/// the courtyard has nothing to do with the bar counter — and halls never change ordering:
/// a place in any hall validates against the whole branch catalogue (mk.029).
/// </summary>
public sealed record HallPlan : WireModel
{
    public string Id { get; set; } = "";

    public string Name { get; set; } = "";

    /// <summary>Metres; iOS defaults 24 × 14 (<c>static let width = 24</c>).</summary>
    public double Width { get; set; } = 24;

    /// <summary>
    /// 24 × 14 applies only when the JSON omits the size.
    /// </summary>
    public double Height { get; set; } = 14;

    /// <summary>
    /// A plan with no elements field keeps this empty list.
    /// </summary>
    public List<FloorElement> Elements { get; set; } = new();

    /// <summary>Area-kind guests share — wire slot kept, no UI yet (iOS <c>FloorArea</c>).</summary>
    public List<FloorArea>? Areas { get; set; }
}

/// <summary>The halls of one location's floor plan.</summary>
public sealed record LocationFloorPlan : WireModel
{
    public List<HallPlan> Halls { get; set; } = new();
}

/// <summary>
/// <c>content.cdn.floorplan</c> — the per-location floor plans. <see cref="Locations"/>
/// is keyed by the CDN branch id (<c>fromloc/&lt;locId&gt;</c> — the menu's own scope, no
/// translation). Plans live in the tenant's own bucket (id<c>=garvora</c> convention, TU §19-N).
/// </summary>
[JsonConverter(typeof(FloorPlanFileConverter))]
public sealed record FloorPlanFile : WireModel
{
    /// <summary>
    /// This is 1 when the field is missing.
    /// </summary>
    public int Version { get; set; } = 1;

    public string? UpdatedAt { get; set; }

    /// <summary>
    /// Keys compare case-sensitively, so a branch id must match exactly.
    /// </summary>
    public Dictionary<string, LocationFloorPlan> Locations { get; set; } = new();
}
