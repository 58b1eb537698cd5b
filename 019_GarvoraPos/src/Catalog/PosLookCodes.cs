/*
 * Converts the layout and tile settings enums to the lowercase strings stored in settings
 * documents, and reads them back from JSON nodes. Each Code overload writes one value; Pick
 * reverses this by comparing a document's string with the Code of every member of the enum, so
 * writing and reading always agree. Int and Bool read numbers and booleans strictly and return
 * null on anything else, leaving the caller to pick a default. In most overloads the last arm maps
 * any value not listed to a default code.
 */
using System;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Catalog;

/// <summary>
/// The settings wire codes. Value -> code for the persisted documents; code -> value is
/// tolerant (absent / wrong kind / unknown falls back to the given default).
/// </summary>
public static partial class PosLookCodes
{
    /// <summary>
    /// Only Right writes "right"; every other value falls through to "left".
    /// </summary>
    public static string Code(PosTicketSide v) => v == PosTicketSide.Right ? "right" : "left";

    public static string Code(PosTicketWidth v) => v switch
    {
        PosTicketWidth.Narrow => "narrow",
        PosTicketWidth.Wide => "wide",
        _ => "normal",
    };

    /// <summary>
    /// Sm and Lg have their own codes, and every other value writes "md"; PosLookChoice narrows to
    /// Md or Lg before calling this.
    /// </summary>
    public static string Code(PosUiScale v) => v switch
    {
        PosUiScale.Sm => "sm",
        PosUiScale.Lg => "lg",
        _ => "md",
    };

    public static string Code(PosLayoutMode v) => v switch
    {
        PosLayoutMode.Split => "split",
        PosLayoutMode.Bottom => "bottom",
        PosLayoutMode.Drawer => "drawer",
        _ => "auto",
    };

    public static string Code(PosTileDensity v) => v == PosTileDensity.Compact ? "compact" : "comfortable";

    public static string Code(PosTileSize v) => v switch
    {
        PosTileSize.Sm => "sm",
        PosTileSize.Lg => "lg",
        _ => "md",
    };

    /// <summary>
    /// Codes do not follow member names: R3x2 writes "3/2", and the catch-all writes "4/3".
    /// </summary>
    public static string Code(PosImageAspect v) => v switch
    {
        PosImageAspect.Square => "square",
        PosImageAspect.R3x2 => "3/2",
        PosImageAspect.Wide => "wide",
        _ => "4/3",
    };

    public static string Code(PosImageFit v) => v == PosImageFit.Contain ? "contain" : "cover";

    /// <summary>
    /// Here the catch-all code is "lg", not "md", so any unlisted radius reads back as whichever
    /// member first produces "lg".
    /// </summary>
    public static string Code(PosTileRadius v) => v switch
    {
        PosTileRadius.None => "none",
        PosTileRadius.Sm => "sm",
        PosTileRadius.Md => "md",
        PosTileRadius.Xl => "xl",
        _ => "lg",
    };

    public static string Code(PosTileTextAlign v) => v == PosTileTextAlign.Center ? "center" : "left";

    public static string Code(PosTilePlaceholder v) => v switch
    {
        PosTilePlaceholder.Initials => "initials",
        PosTilePlaceholder.Emoji => "emoji",
        _ => "solid",
    };

    public static string Code(PosTileStyle v) => v == PosTileStyle.Raised ? "raised" : "flat";

    public static string Code(PosTileColorMode v) => v == PosTileColorMode.Category ? "category" : "plain";

    /// <summary>Tolerant read: absent / non-string / unknown member -> <paramref name="d"/>.</summary>
    internal static T Pick<T>(JsonObject a, string key, T d) where T : struct, Enum
    {
        // A missing key, a JSON null or a non-string node such as the number 2 gives null, which
        // returns the default.
        var code = Str(a[key]);
        if (code is null) return d;
        // The match is ordinal and case-sensitive, so "Left" does not equal "left" and returns d;
        // when two members share a code, the first in Enum.GetValues order wins.
        foreach (var v in Enum.GetValues<T>())
            if (CodeOf(v) == code) return v;
        return d; // unknown code -> fallback
    }

    /// <summary>The wire code of any value that has a <c>Code</c> overload above; "" otherwise.</summary>
    private static string CodeOf<T>(T v) where T : struct, Enum => v switch
    {
        // An enum type not listed here maps every member to "", so Pick returns d for any
        // non-empty code.
        PosTicketSide x => Code(x),
        PosTicketWidth x => Code(x),
        PosUiScale x => Code(x),
        PosLayoutMode x => Code(x),
        PosTileDensity x => Code(x),
        PosTileSize x => Code(x),
        PosImageAspect x => Code(x),
        PosImageFit x => Code(x),
        PosTileRadius x => Code(x),
        PosTileTextAlign x => Code(x),
        PosTilePlaceholder x => Code(x),
        PosTileStyle x => Code(x),
        PosTileColorMode x => Code(x),
        _ => "",
    };

    /// <summary>Tolerant: a whole number within [min,max]; else null.</summary>
    internal static int? Int(JsonObject a, string key, int min, int max)
    {
        // Require a genuine number node.
        if (a[key] is not JsonValue v || v.GetValueKind() != JsonValueKind.Number) return null;
        // Several numeric reads are tried in turn so that nodes built from long, int or decimal
        // values are also accepted, not only parsed JSON.
        double n;
        if (v.TryGetValue<double>(out var dbl)) n = dbl;
        else if (v.TryGetValue<long>(out var lng)) n = lng;
        else if (v.TryGetValue<int>(out var i)) n = i;
        else if (v.TryGetValue<decimal>(out var dec)) n = (double)dec;
        else return null;
        // Values must be whole and lie within the range: with min 0 and max 100, 12.0 gives 12,
        // while 12.5 and 101 give null; the range check makes the int cast safe.
        return !double.IsInfinity(n) && n == Math.Floor(n) && n >= min && n <= max ? (int)n : null;
    }

    /// <summary>Tolerant: a genuine JSON boolean ("true" string / 1 are not); else null.</summary>
    internal static bool? Bool(JsonObject a, string key) =>
        a[key] is JsonValue v ? v.GetValueKind() switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => null,
        } : null;

    /// <summary>
    /// Only a JSON string counts here; numbers and booleans are not turned into text.
    /// </summary>
    private static string? Str(JsonNode? n) =>
        n is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;
}
