/*
 * Converts one recorded cell movement to and from JSON objects. ToJson writes only the non-null
 * optional fields and lists repeated codes separately. Parse reads that shape back, returns null
 * without lineOpId or a numeric qtyDelta, and recomputes the quantity from the codes. FromSession
 * applies Parse across a session's lines.
 */
using System.Text.Json.Nodes;

namespace Garvora.Tsd.Cells;

/// <summary>
/// One recorded cell movement. When serial codes are present, the quantity
/// follows the number of codes.
/// </summary>
public sealed record CellLine(
    string LineOpId, string? ProductId, string? UnknownCode = null, double Qty = 0,
    string? Cell = null, string? FromCell = null, string? ToCell = null, string At = "",
    string? Sub = null, IReadOnlyList<string>? Codes = null,
    bool Pending = false, bool Rejected = false, string? RejectCode = null)
{
    public IReadOnlyList<string> CodeList => Codes ?? Array.Empty<string>();

    public JsonObject ToJson()
    {
        var o = new JsonObject { ["lineOpId"] = LineOpId };
        if (ProductId != null) o["productId"] = ProductId;
        if (UnknownCode != null) o["unknownCode"] = UnknownCode;
        o["qtyDelta"] = TsdJson.Number(Qty);
        if (Cell != null) o["cell"] = Cell;
        if (FromCell != null) o["fromCell"] = FromCell;
        if (ToCell != null) o["toCell"] = ToCell;
        o["at"] = At;
        if (Sub != null) o["sub"] = Sub;
        if (CodeList.Count > 0) o["codes"] = new JsonArray(CodeList.Select(c => (JsonNode?)c).ToArray());
        // Collects each code occurrence already seen earlier in the list, so codes A, B, A, A
        // yield duplicateCodes A, A; Parse subtracts this count.
        var dupCodes = CodeList.Where((c, i) => CodeList.Take(i).Contains(c)).ToList();
        if (dupCodes.Count > 0) o["duplicateCodes"] = new JsonArray(dupCodes.Select(c => (JsonNode?)c).ToArray());
        return o;
    }

    public static CellLine? Parse(JsonObject o, bool pending = false)
    {
        string? id = TsdJson.Str(o, "lineOpId");
        double? qty = TsdJson.Num(o, "qtyDelta");
        if (id == null || qty == null) return null;
        var codes = TsdJson.Strings(TsdJson.Arr(o, "codes"));
        int dup = TsdJson.Arr(o, "duplicateCodes")?.Count ?? 0;
        // With codes present, the sign of qtyDelta is kept but the size becomes the code count
        // minus the duplicates: qtyDelta -5 with codes A, B, A and one duplicate gives -2. A zero
        // qtyDelta counts as positive.
        double q = codes.Count == 0 ? qty.Value : (qty.Value < 0 ? -1 : 1) * (codes.Count - dup);
        var by = TsdJson.Obj(o, "by");
        return new CellLine(
            id, TsdJson.Str(o, "productId"), TsdJson.Str(o, "unknownCode"), q,
            TsdJson.Str(o, "cell"), TsdJson.Str(o, "fromCell"), TsdJson.Str(o, "toCell"),
            TsdJson.Str(o, "at") ?? "", TsdJson.Str(by, "sub") ?? TsdJson.Str(o, "sub"),
            codes, pending);
    }

    public static IReadOnlyList<CellLine> FromSession(JsonObject session)
    {
        var list = new List<CellLine>();
        // Entries that are not objects or that Parse rejects are skipped, and a missing lines
        // array yields an empty list.
        foreach (var n in TsdJson.Arr(session, "lines") ?? []) if (n is JsonObject o && Parse(o) is { } l) list.Add(l);
        return list;
    }

    /// <summary>
    /// Compares code lists element by element rather than by list identity, so two parsed copies of
    /// the same line are equal.
    /// </summary>
    public bool Equals(CellLine? other) => other != null
        && LineOpId == other.LineOpId && ProductId == other.ProductId && UnknownCode == other.UnknownCode
        && Qty.Equals(other.Qty) && Cell == other.Cell && FromCell == other.FromCell
        && ToCell == other.ToCell && At == other.At && Sub == other.Sub
        && CodeList.SequenceEqual(other.CodeList)
        && Pending == other.Pending && Rejected == other.Rejected && RejectCode == other.RejectCode;

    /// <summary>
    /// Hashes only fields that Equals also compares, so equal lines hash alike.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(LineOpId, Qty, ToCell, Pending, Rejected);
}
