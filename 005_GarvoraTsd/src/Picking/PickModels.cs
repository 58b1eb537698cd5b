/*
 * Picking records that turn JSON objects into typed values and back through the TsdJson helpers.
 * PickPlace both writes and parses its JSON, while PickProgress is only parsed.
 */
namespace Garvora.Tsd.Picking;

/// <summary>Falak yerleri.</summary>
public sealed record PickPlace(int PlaceNo, string? Label, int? WeightG, IReadOnlyList<string> LineIds)
{
    public System.Text.Json.Nodes.JsonObject ToJson() => TsdJson.Obj(
        ("placeNo", (System.Text.Json.Nodes.JsonNode?)PlaceNo),
        ("label", (System.Text.Json.Nodes.JsonNode?)Label),
        ("weightG", (System.Text.Json.Nodes.JsonNode?)WeightG),
        ("lineIds", PickWire.Array(LineIds)));

    public static PickPlace? Parse(System.Text.Json.Nodes.JsonObject o)
    {
        var no = TsdJson.Int(o, "placeNo");
        // A missing or non-integer placeNo rejects the whole place with null; label and weightG
        // may be absent.
        return no is null ? null : new PickPlace(no.Value, TsdJson.Str(o, "label"),
            TsdJson.Int(o, "weightG"), TsdJson.Strings(TsdJson.Arr(o, "lineIds")));
    }

    /// <summary>
    /// LineIds are compared element by element, so two places parsed from identical JSON compare
    /// equal despite holding separate lists.
    /// </summary>
    public bool Equals(PickPlace? other) =>
        other is not null && PlaceNo == other.PlaceNo && Label == other.Label && WeightG == other.WeightG
        && System.Linq.Enumerable.SequenceEqual(LineIds, other.LineIds);

    /// <summary>
    /// LineIds is left out of the hash; equal places still agree on the three hashed fields.
    /// </summary>
    public override int GetHashCode() => System.HashCode.Combine(PlaceNo, Label, WeightG);
}

/// <summary>Alış rotası ilerlemesi.</summary>
public sealed record PickProgress(
    int Lines,
    int Done,
    int PendingDecisions,
    double Required,
    double Covered,
    int CheckedLines)
{
    /// <summary>
    /// A null object gives null, and any missing field becomes zero.
    /// </summary>
    public static PickProgress? Parse(System.Text.Json.Nodes.JsonObject? o) => o is null ? null
        : new PickProgress(
            TsdJson.Int(o, "lines") ?? 0, TsdJson.Int(o, "done") ?? 0, TsdJson.Int(o, "pendingDecisions") ?? 0,
            TsdJson.Num(o, "required") ?? 0, TsdJson.Num(o, "covered") ?? 0, TsdJson.Int(o, "checkedLines") ?? 0);
}
