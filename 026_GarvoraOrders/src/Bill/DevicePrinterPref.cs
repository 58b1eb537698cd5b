using System.Text.Json.Nodes;

namespace Garvora.Orders.Bill;

/// <summary>A device's printer preference.</summary>
public sealed record DevicePrinterPref(
    PrinterTarget? Receipt = null,
    bool AskOnPrecheck = false)
{
    /// <summary>An unconfigured preference.</summary>
    public static readonly DevicePrinterPref Empty = new();

    /// <summary>True when nothing is configured.</summary>
    public bool IsEmpty => Receipt is null && !AskOnPrecheck;

    /// <summary>Serializes to the v1 stored shape. Empty parts are omitted.</summary>
    public JsonObject ToJson()
    {
        // An empty preference serializes to {}, matching IsEmpty.
        var o = new JsonObject();
        if (Receipt is { } r) o["receipt"] = r.ToJson();
        // A false flag is omitted rather than written, so its absence reads as false.
        if (AskOnPrecheck) o["askOnPrecheck"] = true;
        return o;
    }
}
