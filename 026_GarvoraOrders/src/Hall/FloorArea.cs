using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Garvora.Orders.Hall;

/// Floor-plan area.
public sealed record FloorArea
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";

    /// "indoor"/"outdoor".
    public string Type { get; set; } = "indoor";

    // Area bounds.
    public double X { get; set; }
    public double Y { get; set; }
    public double W { get; set; }
    public double H { get; set; }

    /// The per-area option bag.
    public Dictionary<string, JsonElement> Ext { get; set; } = [];

    /// The outdoor type the kiosk client filters on client-side.
    [JsonIgnore] public bool IsOutdoor => Type == "outdoor";

    /// <summary>
    /// Passes the far edge, not the size: X=10 and W=5 give 15.
    /// </summary>
    [JsonIgnore] public FloorRect Rect => new(X, Y, X + W, Y + H);
}
