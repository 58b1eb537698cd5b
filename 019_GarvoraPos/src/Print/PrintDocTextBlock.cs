using System.Text.Json.Nodes;
namespace Garvora.Pos.Print;

/// <summary>
/// Typed view over a print document's top-level text block: optional header and footer text,
/// each written only when set.
/// </summary>
public sealed record PrintDocTextBlock(string? Header = null, string? Footer = null)
{
    /// <summary>
    /// With neither value set, this returns an empty object rather than null.
    /// </summary>
    public JsonObject ToJson()
    {
        var node = new JsonObject();
        if (Header is not null) node["header"] = Header;
        if (Footer is not null) node["footer"] = Footer;
        return node;
    }
}
