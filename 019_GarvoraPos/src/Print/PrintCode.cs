using System.Text.Json.Nodes;

namespace Garvora.Pos.Print;

/// <summary>One scannable code (kind, value, placement, optional caption) on a printed document.</summary>
public sealed record PrintCode(
    string Kind,
    string Value,
    string Place = "bottom",
    string? Caption = null,
    string? Size = null,
    string? Align = null)
{
    /// <summary>
    /// Null optional fields are left out rather than written as null; place is always written,
    /// "bottom" unless set.
    /// </summary>
    public JsonObject ToJson()
    {
        var o = new JsonObject { ["kind"] = Kind, ["value"] = Value, ["place"] = Place };
        if (Caption is not null) o["caption"] = Caption;
        if (Size is not null) o["size"] = Size;
        if (Align is not null) o["align"] = Align;
        return o;
    }
}
