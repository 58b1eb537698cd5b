using System.Text.Json.Nodes;

namespace Garvora.Orders.KitchenPaper;

/// <summary>
/// One element of a kitchen ticket's <c>lines</c> array, the wire shape the printer-bridge
/// understands (<c>POST /print</c>). The fields that apply depend on <see cref="Type"/>:
/// <c>"text"</c> (default), <c>"rule"</c>, and <c>"feed"</c>. Fields left unset are omitted
/// from the JSON.
/// </summary>
public sealed record KitchenPrintLine(
    string? Type = null,
    string? Text = null,
    string? Align = null,
    bool Bold = false,
    int? Size = null,
    string? Char = null,
    int? Count = null)
{
    /// <summary>
    /// Rule with no character leaves "char" out; Feed always writes "count", 1 unless given.
    /// </summary>
    public static KitchenPrintLine Rule(string? ch = null) => new("rule", Char: ch);
    public static KitchenPrintLine Feed(int count = 1) => new("feed", Count: count);

    public JsonObject ToJson()
    {
        var obj = new JsonObject();
        // A null Type writes no "type" key, leaving the bridge's "text" default.
        if (Type is not null) obj["type"] = Type;
        if (Text is not null) obj["text"] = Text;
        if (Align is not null) obj["align"] = Align;
        if (Bold) obj["bold"] = true;
        // Only null is skipped here, so a Size or Count of 0 is still written.
        if (Size is not null) obj["size"] = Size.Value;
        if (Char is not null) obj["char"] = Char;
        if (Count is not null) obj["count"] = Count.Value;
        return obj;
    }
}
