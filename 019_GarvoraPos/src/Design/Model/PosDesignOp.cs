/*
 * Builds the JSON op objects that make up a design batch. Each method returns a new JsonObject
 * whose "op" key names the action, with its arguments as sibling keys. Optional keys are written
 * only when given, so a missing key and an explicit null stay distinct. Three methods share the
 * "setChoiceStyle" op and differ only in which keys they set.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Design.Model;

/// <summary>Op-batch description constructors, for backends/tests. Shapes match the editor's own ops.</summary>
public static class PosDesignOp
{
    public static JsonObject Add(string id, string zone, int? index = null)
        => WithIndex(new JsonObject { ["op"] = "add", ["id"] = id, ["zone"] = zone }, index);

    public static JsonObject Move(string id, string zone, int? index = null)
        => WithIndex(new JsonObject { ["op"] = "move", ["id"] = id, ["zone"] = zone }, index);

    public static JsonObject Hide(string id) => new() { ["op"] = "hide", ["id"] = id };

    public static JsonObject Resize(string id, string size) => new() { ["op"] = "resize", ["id"] = id, ["size"] = size };

    public static JsonObject SetIcon(string id, string icon) => new() { ["op"] = "setIcon", ["id"] = id, ["icon"] = icon };

    public static JsonObject SetLabel(string id, string label) => new() { ["op"] = "setLabel", ["id"] = id, ["label"] = label };

    public static JsonObject PadAssign(string id, int slotIndex) => new() { ["op"] = "padAssign", ["id"] = id, ["slotIndex"] = slotIndex };

    /// <summary>Set a button's pad footprint (cols/rows). Names match query.rs "setPadSpan".</summary>
    public static JsonObject SetPadSpan(string id, int span) => new() { ["op"] = "setPadSpan", ["id"] = id, ["span"] = span };

    /// <summary>Remove a design-born custom button (moves it to trash). Built-ins go via Hide;
    /// names match query.rs "removeButton".</summary>
    public static JsonObject RemoveButton(string id) => new() { ["op"] = "removeButton", ["id"] = id };

    /// <summary>
    /// A JsonNode can have only one parent, so the screen is deep-cloned before being attached; a
    /// screen already inside another object would otherwise throw.
    /// </summary>
    public static JsonObject SetCustomerScreen(JsonObject? screen) => new() { ["op"] = "setCustomerScreen", ["screen"] = screen?.DeepClone() };

    public static JsonObject SetCategoryOrder(string parent, IReadOnlyList<string> ids)
        => new() { ["op"] = "setCategoryOrder", ["parent"] = parent, ["ids"] = ids == null ? null : PosDesignJson.Array(ids) };

    /// <summary>Per-scope choice-list style (grid|compact|chips|smart|pinned); backend "setChoiceStyle".</summary>
    public static JsonObject SetChoiceStyle(string id, string style, string? remember = null, bool setRemember = false)
    {
        var o = new JsonObject { ["op"] = "setChoiceStyle", ["id"] = id, ["style"] = style };
        // With setRemember true and remember null, an explicit "remember": null is written; with
        // setRemember false the key is left out.
        if (setRemember) o["remember"] = remember;
        return o;
    }

    /// <summary>
    /// A null or empty list gives "pinned": null. Each value is cast to JsonNode? so the array can
    /// be built from it.
    /// </summary>
    public static JsonObject SetChoicePinned(string id, IReadOnlyList<string> pinned)
        => new() { ["op"] = "setChoiceStyle", ["id"] = id, ["style"] = "pinned", ["pinned"] = pinned != null && pinned.Count > 0 ? new JsonArray(pinned.Select(v => (JsonNode?)JsonValue.Create(v)).ToArray()) : null };

    /// <summary>
    /// Only "autoTable" is set here, with no "style" key.
    /// </summary>
    public static JsonObject SetChoiceAutoTable(string id, bool on) => new() { ["op"] = "setChoiceStyle", ["id"] = id, ["autoTable"] = on };

    /// <summary>
    /// Example: Add("x", "bar") has no "index" key, while Add("x", "bar", 2) gets "index": 2.
    /// </summary>
    private static JsonObject WithIndex(JsonObject o, int? index) { if (index is { } i) o["index"] = i; return o; }
}
