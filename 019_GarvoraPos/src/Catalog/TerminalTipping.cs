using System.Text.Json.Nodes;

namespace Garvora.Pos.Catalog;

/// <summary>
/// Reader-tip behaviour.
/// </summary>
public static class TerminalTipping
{
    /// <summary>
    /// Reads a JSON value: the string <c>"on"</c> or a literal <c>true</c> is
    /// <see cref="TerminalTippingMode.On"/>, the string <c>"off"</c> is
    /// <see cref="TerminalTippingMode.Off"/>; anything else, or absent, is
    /// <see cref="TerminalTippingMode.Auto"/>.
    /// </summary>
    public static TerminalTippingMode Of(JsonNode? raw) => raw switch
    {
        JsonValue v => v.GetValueKind() switch
        {
            System.Text.Json.JsonValueKind.String => v.GetValue<string>() switch
            {
                "on" => TerminalTippingMode.On,
                "off" => TerminalTippingMode.Off,
                _ => TerminalTippingMode.Auto,
            },
            System.Text.Json.JsonValueKind.True => TerminalTippingMode.On,
            _ => TerminalTippingMode.Auto,
        },
        _ => TerminalTippingMode.Auto,
    };
}
