using System.Text.Json.Nodes;
namespace Garvora.Pos.Print;

/// <summary>
/// Language preference on a print document — <c>primary</c> is the main print language,
/// <c>second</c> the optional second language.
/// </summary>
public sealed record PrintDocLang(string? Primary = null, string? Second = null)
{
    public JsonObject ToJson()
    {
        var node = new JsonObject();
        if (Primary is not null) node["primary"] = Primary;
        // second is written even when primary is unset. The two values are independent.
        if (Second is not null) node["second"] = Second;
        return node;
    }
}
