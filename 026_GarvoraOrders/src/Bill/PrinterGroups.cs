using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Garvora.Orders.Bill;

/// <summary>
/// Stable identity a document store keys on for a target printer: the owning device
/// plus its bridge-local id.
/// </summary>
public sealed record PrinterTarget(
    string DeviceId,
    string? BridgeId = null,
    string? Name = null)
{
    /// <summary>Whether the printer carries a fiscal (cash-register) device.</summary>
    public bool Fiscal { get; init; }

    /// <summary>Serializes to the v1 stored shape. Null or empty parts are omitted.</summary>
    public JsonObject ToJson()
    {
        // deviceId is always written, even when empty, since it is the identity a store keys on.
        // Fiscal is not part of this shape.
        var o = new JsonObject { ["deviceId"] = DeviceId };
        // An empty BridgeId or Name is dropped like null, so readers cannot tell the two apart.
        if (!string.IsNullOrEmpty(BridgeId)) o["bridgeId"] = BridgeId;
        if (!string.IsNullOrEmpty(Name)) o["name"] = Name;
        return o;
    }
}

/// <summary>A named set of target printers.</summary>
public sealed record PrinterGroup(
    string Id,
    string Name,
    IReadOnlyList<PrinterTarget> Printers);
