using System.Text.Json.Nodes;

namespace Garvora.Pos.Print;

/// <summary>
/// Typed view over the <c>font</c> part of a print document: open-ended sizing/face tokens (keys
/// like <c>"size"</c>/<c>"items"</c>/<c>"face"</c>, plus optional per-part overrides under
/// <c>"parts"</c>), preserved verbatim and read back by key. <see cref="IsEmpty"/> is the
/// omittable check.
/// </summary>
public sealed record PrintDocFont(
    string? Size = null,
    string? Items = null,
    string? Face = null)
{
    /// <summary>Canonical per-part override names recognized under the <c>parts</c> sub-object.</summary>
    public static readonly string[] PartNames = ["header", "items", "total", "footer"];

    /// <summary>
    /// This is a list rather than a dictionary, so it keeps insertion order and may hold the same
    /// key twice.
    /// </summary>
    public IReadOnlyList<KeyValuePair<string, string?>>? Parts { get; init; }

    /// <summary>
    /// An empty Parts list still counts as set, and ToJson then writes an empty parts object.
    /// </summary>
    public bool IsEmpty => Size is null && Items is null && Face is null && Parts is null;

    /// <summary>
    /// Ordered-first match for <paramref name="part"/> (<c>"header"</c> | <c>"items"</c> |
    /// <c>"total"</c> | <c>"footer"</c>) under the per-part override sub-object, or null when
    /// that part has no override.
    /// </summary>
    public string? Part(string part) =>
        Parts?.FirstOrDefault(p => p.Key == part).Value;

    public JsonObject ToJson()
    {
        var node = new JsonObject();
        if (Size is not null) node["size"] = Size;
        if (Items is not null) node["items"] = Items;
        if (Face is not null) node["face"] = Face;
        if (Parts is not null)
        {
            var partsNode = new JsonObject();
            // A duplicate key overwrites the earlier entry here. A null value is kept as a JSON
            // null, unlike the top-level values, which are skipped.
            foreach (var (key, value) in Parts)
                partsNode[key] = value;
            node["parts"] = partsNode;
        }
        return node;
    }
}
