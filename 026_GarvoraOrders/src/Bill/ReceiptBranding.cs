/*
 * Turns POS settings JSON, or just its appearance object, into a ReceiptBranding record: a receipt
 * logo, header and footer text with per-channel overrides, and print flags. Parse and
 * ParseAppearance return ReceiptBranding.None on blank, malformed or non-object input, and
 * otherwise hand the appearance object to FromAppearance. FromAppearance cleans each value through
 * CleanText, Logo and Flag. At print time, ChannelOf maps an order to a channel key, and LinesFor
 * uses that key to choose the texts and split them into lines.
 */
namespace Garvora.Orders.Bill;

using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

/// <summary>
/// When the parser builds this record, ByChannel holds only keys from
/// ReceiptBrandingParser.Channels, and each value has at least one non-null text.
/// </summary>
public sealed record ReceiptBranding(string? LogoPng = null, string? Header = null, string? Footer = null,
    IReadOnlyDictionary<string, ReceiptTextBlock>? ByChannel = null,
    bool PrecheckBillCode = false,   // the one dual-code receipt
    string? ReceiptSecondLanguage = null, // allowlisted in ReceiptLang
    bool MergeLines = false,         // PrecheckMergeLines
    bool BigTotal = false,           // BigTotalLine
    ReceiptFooterCode? FooterCode = null,  // ReceiptFooterCode
    bool TipSuggestions = false,     // PrecheckTipSuggestions
    bool QrOnPrecheck = false)       // QrOnPrecheck
{
    /// <summary>
    /// All defaults: no logo, no texts, a null ByChannel and every flag off.
    /// </summary>
    public static readonly ReceiptBranding None = new();

    /// <summary>
    /// A null text gives no lines rather than one empty line.
    /// </summary>
    internal static IReadOnlyList<string> Lines(string? s) =>
        s is null ? Array.Empty<string>() : s.Split('\n');

    public ReceiptBrandingLines LinesFor(string? channel)
    {
        ReceiptTextBlock? block = null;
        // The fallback works per field. For "pickup" with a block holding only a footer, the
        // header comes from the general Header and the footer from the block. A null or unknown
        // channel uses the general fields for both.
        if (channel is not null) ByChannel?.TryGetValue(channel, out block);
        return new ReceiptBrandingLines(LogoPng, Lines(block?.Header ?? Header), Lines(block?.Footer ?? Footer));
    }
} // Channels — delivery is its own route. Mirror: src/order/receiptBranding.ts

public static partial class ReceiptBrandingParser
{
    /// <summary>
    /// CleanText enforces the line and character caps, and Logo enforces the width, height and
    /// base64-length caps.
    /// </summary>
    public const int MaxLines = 6, MaxChars = 48, LogoMaxW = 512, LogoMaxH = 256, LogoMaxB64 = 65536;
    /// <summary>
    /// The + needs at least one alphabet character, so padding alone or an empty string fails.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9+/]+=*$")] private static partial Regex B64();

    public static readonly IReadOnlyList<string> Channels = ["dine-in", "pickup", "delivery", "aggregator"];

    /// <summary>receiptTexts from the full posSettings JSON (401-lobby already ran this at admin save).</summary>
    public static ReceiptBranding Parse(string? posSettingsRaw)
    {
        if (string.IsNullOrWhiteSpace(posSettingsRaw)) return ReceiptBranding.None;
        JsonNode? root;
        try { root = JsonNode.Parse(posSettingsRaw); }
        catch (JsonException) { return ReceiptBranding.None; }
        // A root that is not an object, or has no "appearance" object, gives None.
        return root is JsonObject r && r["appearance"] is JsonObject app ? FromAppearance(app) : ReceiptBranding.None;
    }

    /// <summary>receiptTexts straight from an appearance object — for callers that already hold it
    /// apart (the LocationConfig half). Same cleaning as `Parse`.</summary>
    public static ReceiptBranding ParseAppearance(string? appearanceJson)
    {
        if (string.IsNullOrWhiteSpace(appearanceJson)) return ReceiptBranding.None;
        try { return JsonNode.Parse(appearanceJson) is JsonObject o ? FromAppearance(o) : ReceiptBranding.None; }
        catch (JsonException) { return ReceiptBranding.None; }
    }

    private static ReceiptBranding FromAppearance(JsonObject app)
    {
        JsonObject? rt = app["receiptTexts"] as JsonObject;
        // Null when receiptTexts is absent or when both of its texts clean to nothing.
        ReceiptTextBlock? legacy = rt is null ? null : CleanBlock(rt);
        Dictionary<string, ReceiptTextBlock> bc = new();
        // Only the four listed channel keys are read. Other keys are ignored, and blocks that
        // clean to nothing are left out so LinesFor falls back to the general texts.
        if (rt?["byChannel"] is JsonObject chans)
            foreach (string c in ReceiptBrandingParser.Channels)
                if (chans[c] is JsonObject cb && CleanBlock(cb) is { } cv) bc[c] = cv;
        return new ReceiptBranding(LogoPng: Logo(app["receiptLogo"]), Header: legacy?.Header, Footer: legacy?.Footer,
            ByChannel: bc, PrecheckBillCode: Flag(app["precheckBillCode"]),
            ReceiptSecondLanguage: ReceiptLang.Sanitize(app["receiptSecondLanguage"] is JsonValue lv && lv.TryGetValue<string>(out var lang) ? lang : null),
            MergeLines: Flag(app["precheckMergeLines"]),
            BigTotal: Flag(app["bigTotalLine"]),
            FooterCode: ReceiptFooterCodes.Sanitize(app["receiptFooterCode"]),
            TipSuggestions: Flag(app["precheckTipSuggestions"]),
            QrOnPrecheck: Flag(app["qrOnPrecheck"]));
    }

    // Strict checkbox — exact boolean true only.
    private static bool Flag(JsonNode? n) => n is JsonValue v && v.GetValueKind() == JsonValueKind.True;

    /// SettingsPopup.tsx:173-188: .../png;base64, prefix out; W/H 1..512/1..256 ints; regex;
    /// 65536 base64-char cap. Null = drop, never save junk.
    internal static string? Logo(JsonNode? raw)
    {
        if (raw is not JsonObject l) return null;
        string b = Str(l["png"]) ?? "";
        // The prefix match is ordinal and case-sensitive.
        if (b.StartsWith("data:image/png;base64,", StringComparison.Ordinal)) b = b["data:image/png;base64,".Length..];
        long? w = Num(l["w"]), h = Num(l["h"]);
        // Width "300.4" rounds to 300 and passes. Width 0 or 513, or a missing height, drops the
        // whole logo.
        return b.Length > 0 && b.Length <= LogoMaxB64 && B64().IsMatch(b)
                && w is > 0 and <= LogoMaxW && h is > 0 and <= LogoMaxH ? b : null;
    }

    /// <summary>
    /// Only JSON strings count, so a numeric header such as 123 is treated as unset.
    /// </summary>
    internal static string? Str(JsonNode? n) => n is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;

    // Number or numeric string, rounded half up; anything else drops.
    private static long? Num(JsonNode? n)
    {
        double f;
        if (n is not JsonValue v) return null;
        if (v.GetValueKind() == JsonValueKind.String)
        {
            string t = v.GetValue<string>().Trim();
            // Trim lets " 120 " parse. Invariant culture keeps "." as the decimal separator.
            if (!double.TryParse(t, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out f)) return null;
        }
        else if (v.GetValueKind() == JsonValueKind.Number) f = v.GetValue<double>();
        else return null;
        // Adding 0.5 before flooring rounds 2.5 to 3 and -2.5 to -2. NaN and infinities give null.
        return double.IsFinite(f) ? (long)Math.Floor(f + 0.5) : null;
    }

    private static ReceiptTextBlock? CleanBlock(JsonObject o)
    {
        string? h = CleanText(o["header"]), f = CleanText(o["footer"]);
        // Null only when both texts clean to null, so a block with just a footer is kept.
        return h is null && f is null ? null : new ReceiptTextBlock(h, f);
    }

    /// <summary>SettingsPopup.tsx:228-276: /\r\n|\r/→\n, tabs→space, rtrim each, per-line
    /// 48-char truncation, leading/trailing blank strip, cap 6, "" after strip = null ("unset").</summary>
    internal static string? CleanText(JsonNode? raw) => CleanText(Str(raw));

    internal static string? CleanText(string? s)
    {
        if (s is null) return null;
        // Take(6) runs before trailing blanks are removed, so inner blank lines count toward the
        // cap. For example, "\r\n\tHi\t\r\n" becomes "", " Hi", ""; the leading blank is skipped,
        // the trailing blank removed, and " Hi" keeps its leading space.
        List<string> list = s.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n')
            .Select(l => l.Replace('\t', ' ').TrimEnd())
            .Select(l => l.Length > MaxChars ? l[..MaxChars] : l)
            .SkipWhile(string.IsNullOrWhiteSpace).Take(MaxLines).ToList();
        while (list.Count > 0 && string.IsNullOrWhiteSpace(list[^1])) list.RemoveAt(list.Count - 1);
        return list.Count == 0 ? null : string.Join("\n", list);
    }

    /// <summary>
    /// A non-empty source wins over the order type, so ("delivery", "x") gives "aggregator". An
    /// unknown order type with no source gives null, and the general texts are used.
    /// </summary>
    public static string? ChannelOf(string orderType, string? source) =>
        !string.IsNullOrEmpty(source) ? "aggregator" : orderType is "dine-in" or "pickup" or "delivery" ? orderType : null;
}
