using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Garvora.Orders.Bill;

/// <summary>One receipt text layer. Null = use the next default in the cascade.</summary>
/// <param name="Header">Branding text above the receipt rule, "\n"-joined.</param>
/// <param name="Footer">Branding text below the rule, "\n"-joined.</param>
public sealed record ReceiptTextBlock(string? Header = null, string? Footer = null);

/// <summary>
/// The renderer-facing shape. Missing text = ZERO lines.
/// <see cref="Logo"/> is raw base64 (no data: prefix).
/// </summary>
public sealed record ReceiptBrandingLines(
    string? Logo,
    IReadOnlyList<string> Header,
    IReadOnlyList<string> Footer)
{
    /// <summary>No branding — identical to unbranded.</summary>
    public static readonly ReceiptBrandingLines None = new(null, Array.Empty<string>(), Array.Empty<string>());
}

/// <summary>
/// The only branding shape a device appearance may carry, flattened per channel over a
/// fixed cascade so every terminal renders one answer:
/// <list type="number">
/// <item><b>byChannel</b> — <c>posSettings.appearance.receiptTexts.byChannel[channel]</c>,
/// only keys in <see cref="ReceiptBrandingParser.Channels"/>.</item>
/// <item><b>per-layer fallback</b> (independently): channel → bare
/// <c>receiptTexts.header</c>/<c>footer</c> → none.</item>
/// </list>
/// <see cref="LogoPng"/> is never touched by the cascade — one shared, whole-or-none
/// appearance logo (<c>receiptLogo</c> with png + w ≤ 512 + h ≤ 256 + base64 charset;
/// else none).
/// <para><see cref="PrecheckBillCode"/> (<c>appearance.precheckBillCode</c>, default false)
/// is the PRECHECK render knob. Carried on the branding shape because every precheck
/// device already parses it.</para>
/// </summary>
public sealed record ReceiptBranding(
    string? LogoPng = null,
    string? Header = null,
    string? Footer = null,
    IReadOnlyDictionary<string, ReceiptTextBlock>? ByChannel = null,
    bool PrecheckBillCode = false,
    string? ReceiptSecondLanguage = null)
{
    /// <summary>No branding — identical to unbranded.</summary>
    public static readonly ReceiptBranding None = new();

    /// <summary>
    /// The receipt's second language, as sanitised by <see cref="ReceiptLang"/>.
    /// </summary>
    public string? ReceiptSecondLanguage { get; init; } = ReceiptSecondLanguage;

    /// <summary>Flatten to the renderer's line lists for one channel (cascade above).</summary>
    public ReceiptBrandingLines LinesFor(string? channel)
    {
        // A null channel, an unknown channel or a missing ByChannel all leave this null, so the
        // bare texts apply.
        ReceiptTextBlock? specific = null;
        if (channel is not null)
        {
            ByChannel?.TryGetValue(channel, out specific);
        }

        // Header and footer fall back separately. A channel block with only a footer still takes
        // the bare header.
        return new ReceiptBrandingLines(
            LogoPng,
            Lines(specific?.Header ?? Header),
            Lines(specific?.Footer ?? Footer));
    }

    /// <summary>"\n"-joined text → its lines; null → none.</summary>
    internal static IReadOnlyList<string> Lines(string? s) =>
        s is not null ? s.Split('\n') : Array.Empty<string>();
}

/// <summary>
/// Parses the device-appearance branding blob (<c>posSettings.appearance</c>) into the
/// renderer-facing shape (src/appearance.ts emits it; this is the parse-side mirror).
/// Fail-open: anything malformed is simply absent. RawTerminal strings pass unsanitized
/// — the printer's <c>sanitizeText</c> is the load-bearing escape. The 48-char line cap
/// is byte-identical on the emit (src/appearance.ts) and parse sides.
/// </summary>
public static partial class ReceiptBrandingParser
{
    // Byte-identical to src/receiptLines.ts (insert/_style parity).
    public const int MaxLines = 6;
    public const int MaxChars = 48;
    public const int LogoMaxW = 512;
    public const int LogoMaxH = 256;
    public const int LogoMaxB64 = 65536;

    /// <summary>
    /// Only the base64 alphabet with trailing padding is accepted. Whitespace or a data: prefix
    /// inside the string fails the match.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9+/]+=*$")]
    private static partial Regex B64();

    /// <summary>
    /// Parse one tenant's branding blob (null/empty/malformed/no appearance →
    /// <see cref="ReceiptBranding.None"/>). The <c>Appearance</c> struct stores
    /// <c>posSettings</c>' text as-is; this is the one parse point per device.
    /// </summary>
    public static ReceiptBranding Parse(string? posSettingsRaw)
    {
        if (string.IsNullOrWhiteSpace(posSettingsRaw))
        {
            return ReceiptBranding.None;
        }

        JsonObject? root;
        try
        {
            // Valid JSON that is not an object, such as an array or a number, becomes null here
            // and then gives None.
            root = JsonNode.Parse(posSettingsRaw) as JsonObject;
        }
        catch (System.Text.Json.JsonException)
        {
            return ReceiptBranding.None;
        }

        if (root?["appearance"] is not JsonObject app)
        {
            return ReceiptBranding.None;
        }

        var layer = app["receiptTexts"] as JsonObject;
        // The bare layer is cleaned the same way as the channel blocks, so a blank header and
        // footer act as absent.
        ReceiptTextBlock? bare = layer is null ? null : CleanBlock(layer);
        var byChannel = new Dictionary<string, ReceiptTextBlock>();
        if (layer?["byChannel"] is JsonObject bc)
        {
            // Only the four known channels are read, so other keys under byChannel are dropped.
            foreach (var ch in Channels)
            {
                if (bc[ch] is JsonObject blk)
                {
                    var b = CleanBlock(blk);
                    // A channel block whose text is all blank is left out, so that channel falls
                    // back to the bare layer.
                    if (b is not null)
                    {
                        byChannel[ch] = b;
                    }
                }
            }
        }

        // Only the JSON literal true turns this on. "true" as a string or 1 leaves it false.
        var precheckBillCode = app["precheckBillCode"] is JsonValue bv
            && bv.GetValueKind() == System.Text.Json.JsonValueKind.True;
        return new ReceiptBranding(
            LogoPng: Logo(app["receiptLogo"]),
            Header: bare?.Header,
            Footer: bare?.Footer,
            ByChannel: byChannel,
            PrecheckBillCode: precheckBillCode,
            ReceiptSecondLanguage: ReceiptLang.Sanitize(
                app["receiptSecondLanguage"] is JsonValue rv && rv.TryGetValue(out string? rs) ? rs : null));
    }

    /// <summary>Whole-or-none logo extraction (strict caps + charset); null otherwise.</summary>
    internal static string? Logo(JsonNode? raw)
    {
        if (raw is not JsonObject o)
        {
            return null;
        }

        var png = Str(o["png"]) ?? "";
        // A data URL prefix is stripped, so Logo always returns raw base64.
        if (png.StartsWith("data:image/png;base64,", StringComparison.Ordinal))
        {
            png = png["data:image/png;base64,".Length..];
        }

        var w = Num(o["w"]);
        var h = Num(o["h"]);
        // Every check must pass or the logo is dropped as a whole. The length cap of 65536 applies
        // after the prefix is stripped.
        return png.Length is > 0 and not > LogoMaxB64
            && B64().IsMatch(png)
            && w is > 0 and <= LogoMaxW
            && h is > 0 and <= LogoMaxH
                ? png
                : null;
    }

    private static string? Str(JsonNode? n) =>
        n is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String
            ? v.GetValue<string>()
            : null;

    /// <summary>A JSON number or a numeric string, rounded half-up
    /// (<c>floor(n + 0.5)</c>); null when missing or not finite.</summary>
    private static long? Num(JsonNode? n)
    {
        if (n is not JsonValue v)
        {
            return null;
        }

        double d;
        switch (v.GetValueKind())
        {
            case System.Text.Json.JsonValueKind.Number:
                // GetValue<double> accepts any JSON number, so 511.6 rounds to 512 and still
                // passes the width cap.
                d = v.GetValue<double>();
                break;
            // Numeric strings parse with the invariant culture after trimming, so " 256 " counts
            // as 256 on any device locale.
            case System.Text.Json.JsonValueKind.String when double.TryParse(
                v.GetValue<string>().Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var p):
                d = p;
                break;
            default:
                return null;
        }

        // NaN and infinity give null. For example, 2.5 rounds to 3 and -2.5 rounds to -2, since
        // this rounds half-up rather than to even.
        return double.IsFinite(d) ? (long)Math.Floor(d + 0.5) : null;
    }

    /// <summary><c>{header?,footer?}</c> → null when both layers are empty.</summary>
    private static ReceiptTextBlock? CleanBlock(JsonObject o)
    {
        var header = CleanText(o["header"]);
        var footer = CleanText(o["footer"]);
        return header is null && footer is null
            ? null
            : new ReceiptTextBlock(header, footer);
    }

    /// <summary>
    /// normalise newlines → tabs→spaces+rtrim → cap 48 → skip LEADING blanks → cap 6
    /// → strip TRAILING blanks (interior blanks survive) → null if empty.
    /// </summary>
    internal static string? CleanText(JsonNode? raw)
    {
        if (Str(raw) is not { } s)
        {
            return null;
        }

        // CRLF is replaced before the lone CR, so "a\r\nb" gives two lines, not three.
        var lines = s.Replace("\r\n", "\n").Replace('\r', '\n')
            .Split('\n')
            .Select(l => l.Replace('\t', ' ').TrimEnd())
            .Select(l => l.Length > MaxChars ? l[..MaxChars] : l)
            .SkipWhile(string.IsNullOrWhiteSpace)
            .Take(MaxLines)
            .ToList();
        // Trailing blanks are stripped after the cap, so a block can end up with fewer than 6
        // lines. Interior blanks are kept.
        while (lines.Count > 0 && string.IsNullOrWhiteSpace(lines[^1]))
        {
            lines.RemoveAt(lines.Count - 1);
        }

        return lines.Count == 0 ? null : string.Join("\n", lines);
    }

    /// <summary>
    /// The device's byChannel key: the MIRROR of the server channel derivation
    /// (backend receipt.ts <c>receiptChannel</c>). Aggregator owns any non-empty
    /// source; dine-in/pickup/delivery pass through; anything else →
    /// null (bare fallback).
    /// IDENTICAL strings to src/receiptLines.ts receiptChannel + the server.
    /// </summary>
    public static string? ChannelOf(string? orderType, string? source) =>
        !string.IsNullOrEmpty(source)
            ? "aggregator"
            : orderType is "dine-in" or "pickup" or "delivery"
                ? orderType
                : null;

    /// <summary>The complete, ordered channel set ReceiptBranding.ByChannel accepts.</summary>
    public static readonly IReadOnlyList<string> Channels = new[]
    {
        "dine-in",
        "pickup",
        "delivery",
        "aggregator",
    };
}
