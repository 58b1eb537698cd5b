using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;

namespace Garvora.Tsd;

/// <summary>
/// Typed view over the effective terminal settings. The Raw tree is what the settings editor binds against;
/// the typed properties are what the flows consult.
/// </summary>
public sealed class TsdSettings
{
    /// <summary>
    /// A null document becomes an empty object, so every typed property returns its default.
    /// </summary>
    public TsdSettings(JsonObject? raw = null) => Raw = raw ?? new JsonObject();

    public static TsdSettings FromJson(string? json) => new(TsdJson.ParseObject(json));

    public JsonObject Raw { get; }

    /// <summary>Dotted path lookup ("quantity.default"); null when absent or the spine isn't object-shaped.</summary>
    private JsonNode? Leaf(string path)
    {
        JsonNode? cur = Raw;
        foreach (string part in path.Split('.'))
        {
            // Stops at the first segment that is missing or whose parent isn't an object, so "a.b"
            // on {"a":5} is null, not an error.
            if (cur is not JsonObject o || !o.TryGetPropertyValue(part, out cur)) return null;
        }
        return cur;
    }

    /// <summary>
    /// Falls back to def only when the leaf is absent or not readable as a bool; an explicit false
    /// is kept.
    /// </summary>
    public bool Bool(string path, bool def) => TsdJson.AsBool(Leaf(path)) ?? def;

    /// <summary>
    /// Only scalar leaves count; an object or array at the path yields def.
    /// </summary>
    public string String(string path, string def) => Leaf(path) is JsonValue v && TsdJson.Content(v) is { } s ? s : def;

    /// <summary>
    /// Applies only when the value can be read as a number; anything else gets the default.
    /// </summary>
    public double Number(string path, double def) => TsdJson.AsDouble(Leaf(path)) ?? def;

    /// <summary>
    /// A copy of the value at <paramref name="path"/> (deep-cloned, so changes to it don't touch the
    /// settings document). Null when absent.
    /// </summary>
    public JsonNode? Node(string path) => Leaf(path)?.DeepClone();

    /// <summary>quantity.mode — "scan-plus-one" by default.</summary>
    public string QtyMode => String("quantity.mode", "scan-plus-one");

    /// <summary>quantity.allowManualQty — whether the operator may enter a quantity manually.</summary>
    public bool AllowManualQty => Bool("quantity.allowManualQty", true);

    /// <summary>cells.enabled — whether storage cells are used.</summary>
    public bool CellsEnabled => Bool("cells.enabled", false);

    /// <summary>receipt.blind — a blind receipt hides the expected quantities.</summary>
    public bool ReceiptBlind => Bool("receipt.blind", false);

    /// <summary>post.offlineAllowed — whether posting is allowed offline.</summary>
    public bool OfflinePostAllowed => Bool("post.offlineAllowed", false);

    /// <summary>weightBarcode.mode — "weight" by default.</summary>
    public string WeightMode => String("weightBarcode.mode", "weight");

    /// <summary>EAN prefixes that mark a weight barcode (default 20–29).</summary>
    public IReadOnlyList<string> WeightPrefixes =>
        Leaf("weightBarcode.prefixes") is JsonArray a ? TsdJson.Strings(a)
        : Enumerable.Range(20, 10).Select(i => i.ToString(CultureInfo.InvariantCulture)).ToArray();

    /// <summary>sharedDevice.idleLogoutMin — a shared-device operator is logged out after this many idle minutes (1–60).</summary>
    public int IdleLogoutMin => Math.Clamp((int)Number("sharedDevice.idleLogoutMin", 5), 1, 60);
}
