/*
 * Reads the bridge's reader-tipping setting from JSON into a TerminalTippingMode, and holds
 * native-reader tip settings as a record that defaults to Auto with no custom amount.
 */
using System.Text.Json.Nodes;

namespace Garvora.Pos.Card;

/// <summary>Parse the bridge's reader-tipping setting; malformed values stay Auto.</summary>
public static class TerminalTippingModes
{
    /// <summary>
    /// For example, "on" or JSON true gives On and "off" gives Off. False, numbers, other strings,
    /// objects, arrays and null all give Auto, so only the string "off" turns tipping off.
    /// </summary>
    public static TerminalTippingMode Of(JsonNode? raw) => raw is JsonValue v
        ? v.GetValueKind() switch
        {
            System.Text.Json.JsonValueKind.String => v.GetValue<string>() switch
            {
                "on" => TerminalTippingMode.On,
                "off" => TerminalTippingMode.Off,
                _ => TerminalTippingMode.Auto,
            },
            System.Text.Json.JsonValueKind.True => TerminalTippingMode.On,
            _ => TerminalTippingMode.Auto,
        }
        : TerminalTippingMode.Auto;
}

/// <summary>Native-reader tip settings.</summary>
public sealed record ReaderTipSettings(
    TerminalTippingMode Mode = TerminalTippingMode.Auto,
    bool CustomAmount = false);
