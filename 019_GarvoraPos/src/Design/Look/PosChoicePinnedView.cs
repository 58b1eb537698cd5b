namespace Garvora.Pos.Design.Look;

using System.Text.Json.Nodes;

/// <summary>Pinned choices, the remaining choices behind the «⋮» slot, and the current
///  choice when it is one of the remaining ones.</summary>
public sealed record PosChoicePinnedView(IReadOnlyList<string> Pinned, IReadOnlyList<string> More, string? MoreCurrent)
{
    /// <summary>
    /// MoreCurrent is written as JSON null when the current choice is pinned or not an option; the
    /// key is always present.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["pinned"] = new JsonArray([.. Pinned.Select(v => (JsonNode)JsonValue.Create(v)!)]),
        ["more"] = new JsonArray([.. More.Select(v => (JsonNode)JsonValue.Create(v)!)]),
        ["moreCurrent"] = MoreCurrent,
    };
}
