using System.Text.Json.Nodes;
namespace Garvora.Pos.Print;

/// <summary>
/// Top/bottom image references a print document carries, each written only when set.
/// </summary>
public sealed record PrintDocImageRefs(string? Top = null, string? Bottom = null)
{
    /// <summary>
    /// When both are unset, the result is an empty object, never null.
    /// </summary>
    public JsonObject ToJson()
    {
        var node = new JsonObject();
        if (Top is not null) node["top"] = Top;
        if (Bottom is not null) node["bottom"] = Bottom;
        return node;
    }
}
