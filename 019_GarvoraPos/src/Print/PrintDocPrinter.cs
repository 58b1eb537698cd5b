using System.Text.Json.Nodes;

namespace Garvora.Pos.Print;

/// <summary>
/// Typed view over a print document's <c>printer</c> sub-object — the destination a receipt is
/// rendered to. <c>mode</c> selects the kind of destination; the remaining values are optional
/// addressing and are only written when set.
/// </summary>
public sealed record PrintDocPrinter(
    string Mode,
    string? DeviceId = null,
    string? BridgeId = null,
    string? GroupId = null,
    string? Name = null)
{
    /// <summary>The <c>role</c> mode with no further addressing.</summary>
    public static readonly PrintDocPrinter Role = new("role");

    /// <summary>
    /// mode is always written, so Role serializes to an object with only the mode key.
    /// </summary>
    public JsonObject ToJson()
    {
        var node = new JsonObject { ["mode"] = Mode };
        // Only null is left out. An empty string is still written as a key, so a value is cleared
        // by setting it to null.
        if (DeviceId is not null) node["deviceId"] = DeviceId;
        if (BridgeId is not null) node["bridgeId"] = BridgeId;
        if (GroupId is not null) node["groupId"] = GroupId;
        if (Name is not null) node["name"] = Name;
        return node;
    }
}
