using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Garvora.Pos.Catalog;

namespace Garvora.Pos.Taking;

/// <summary>The keys of the on-screen number pad.</summary>
public enum PosNumpadKey
{
    /// <summary>
    /// D00 enters two zeros in one press.
    /// </summary>
    D0, D1, D2, D3, D4, D5, D6, D7, D8, D9, D00,
    Dec, Back, Clear, Times, Enter
}

/// <summary>The on-screen number pad's pure logic: layout, labels, command codes and field editing.</summary>
public static class PosNumpad
{
    /// <summary>The digit ceiling of a field edited through the pad.</summary>
    public const int Max = 14;

    /// <summary>How long a numeric field keeps its value across a hop to the pad, in seconds.</summary>
    public const double FieldMemorySeconds = 2.0;

    /// <summary>
    /// Rows run top to bottom: 7-8-9 on top and 00-0-separator at the bottom, with the command keys
    /// in the right column.
    /// </summary>
    private static readonly IReadOnlyList<IReadOnlyList<PosNumpadKey>> _rows =
    [
        [PosNumpadKey.D7, PosNumpadKey.D8, PosNumpadKey.D9, PosNumpadKey.Back],
        [PosNumpadKey.D4, PosNumpadKey.D5, PosNumpadKey.D6, PosNumpadKey.Clear],
        [PosNumpadKey.D1, PosNumpadKey.D2, PosNumpadKey.D3, PosNumpadKey.Times],
        [PosNumpadKey.D00, PosNumpadKey.D0, PosNumpadKey.Dec, PosNumpadKey.Enter],
    ];
    public static IReadOnlyList<IReadOnlyList<PosNumpadKey>> Rows => _rows;

    public static string? Digits(PosNumpadKey k) => k switch
    {
        PosNumpadKey.D0 => "0", PosNumpadKey.D1 => "1", PosNumpadKey.D2 => "2", PosNumpadKey.D3 => "3",
        PosNumpadKey.D4 => "4", PosNumpadKey.D5 => "5", PosNumpadKey.D6 => "6", PosNumpadKey.D7 => "7",
        PosNumpadKey.D8 => "8", PosNumpadKey.D9 => "9", PosNumpadKey.D00 => "00",
        _ => null
    };

    /// <summary>
    /// The decimal key shows whichever separator is passed in. Digits! cannot be null here because
    /// every non-digit key is matched above.
    /// </summary>
    public static string Label(PosNumpadKey k, string sep) => k switch
    {
        PosNumpadKey.Dec => sep,
        PosNumpadKey.Back => "⌫",
        PosNumpadKey.Clear => "C",
        PosNumpadKey.Times => "×",
        PosNumpadKey.Enter => "⏎",
        _ => Digits(k)!,
    };

    public static string Code(PosNumpadKey k) => k switch
    {
        PosNumpadKey.Dec => "dec",
        PosNumpadKey.Back => "back",
        PosNumpadKey.Clear => "clear",
        PosNumpadKey.Times => "times",
        PosNumpadKey.Enter => "enter",
        _ => Digits(k)!,
    };

    /// <summary>The pad's decimal key follows the selected language: "," where that culture's decimal
    /// separator is ",", otherwise "." (also for an unknown culture).</summary>
    public static string DecimalSeparator(string locale)
    {
        try
        {
            // A form like "pt_BR" becomes "pt-BR" for the culture lookup, and a blank locale is
            // read as "en".
            var culture = CultureInfo.GetCultureInfo(string.IsNullOrWhiteSpace(locale) ? "en" : locale.Replace('_', '-'));
            // Only "," or "." is ever returned. Any other culture separator maps to ".".
            return culture.NumberFormat.NumberDecimalSeparator == "," ? "," : ".";
        }
        catch (CultureNotFoundException)
        {
            return ".";
        }
    }

    /// <summary>Edit a field under the pad's digit ceiling: digits APPEND (a lone "0" is replaced, so
    /// typing "5" into a "0" field reads 5), the decimal key adds a separator at most once, back/clear
    /// erase. Over max → unchanged.
    /// <paramref name="replace"/> makes the press start a new value: a digit replaces the field, the
    /// decimal key gives "0" + separator, and ⌫ clears.</summary>
    public static string Edit(string value, PosNumpadKey key, bool decimalAllowed, string sep,
        bool replace = false, int max = Max)
    {
        value ??= "";
        // Replace discards the current value for every key except Back, which then clears instead
        // of deleting one character.
        string v = replace && key != PosNumpadKey.Back ? "" : value;
        switch (key)
        {
            case PosNumpadKey.Clear:
                return "";
            case PosNumpadKey.Back:
                return replace ? "" : v.Length == 0 ? v : v[..^1];
            case PosNumpadKey.Times:
            case PosNumpadKey.Enter: // neither edits the field
                return value;
            case PosNumpadKey.Dec:
                // Both separators are checked, so a value holding the other locale's separator
                // still blocks a second one.
                if (!decimalAllowed || v.Contains('.') || v.Contains(',')) return v;
                // An empty field gives "0" plus the separator, and "-" gives "-0" plus the
                // separator.
                return (v is "" or "-" ? v + "0" : v) + sep;
            default:
                string digit = Digits(key)!;
                // "0" plus "00" stays "0", "0" plus "5" gives "5", and "12" plus "00" gives
                // "1200".
                string joined = v == "0" ? (digit == "00" ? "0" : digit) : v + digit;
                // The whole press is rejected, not part of it. At 13 digits with max 14, "00"
                // would make 15, so the field stays as it was.
                return joined.Length > max ? v : joined;
        }
    }

    /// <summary>A scan buffer as a quantity (≥1), or null when it isn't a plain 1–3 digit run.</summary>
    public static int? BufferQty(string? buf) => buf is { Length: >= 1 and <= 3 } && buf.All(char.IsAsciiDigit)
        && int.Parse(buf, CultureInfo.InvariantCulture) is var q && q >= 1 ? q : null;

    /// <summary>A scan buffer as an ITEM CODE — 1–13 digits, or null.</summary>
    public static string? BufferCode(string? buf) =>
        buf is { Length: >= 1 and <= 13 } && buf.All(char.IsAsciiDigit) ? buf : null;

    /// <summary>Show the pad automatically only when the option is on, the input is touch and the field
    /// is numeric.</summary>
    public static bool AutoShow(bool optionOn, bool touchInput, bool numericField) =>
        optionOn && touchInput && numericField;
}

/// <summary>The number pad's command entries.</summary>
public static class PosNumpadCommands
{
    /// <summary>Toggles the on-screen number pad.</summary>
    public const string TouchNumpad = "touchNumpad";
    /// <summary>The command block name of the number pad.</summary>
    public const string Block = "numpad";

    /// <summary>
    /// The toggle is enabled only while taking an order with the screen fact set. Otherwise the
    /// rule yields null.
    /// </summary>
    public static IReadOnlyList<PosCommandRule> Rules { get; } =
    [
        new(TouchNumpad, c => c is { Taking: true } && c.Has(Facts.Screen)
            ? new PosCommandState(TouchNumpad, true) : null),
    ];

    public static class Facts
    {
        /// <summary>A context key: set while the screen can host the number pad.</summary>
        public const string Screen = "numpad.screen";
    }
}
