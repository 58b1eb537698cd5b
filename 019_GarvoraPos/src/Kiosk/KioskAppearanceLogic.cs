using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Garvora.Orders.Kiosk;

namespace Garvora.Pos.Kiosk;

/// <summary>
/// Pure, windowing-free kiosk-appearance rules — the parsing, timing and
/// ordering code that decides whether the admin's kiosk-settings preview may
/// take over the live kiosk, and how a themed appearance lays out the menu.
/// </summary>
public static class KioskAppearanceLogic
{
    /// <summary>Min screen width for a resident side cart (~10.3" landscape).</summary>
    public const int SideCartMinDp = 1100;
    /// <summary>Width reserved for the resident side cart.</summary>
    public const int SideCartDp = 380;
    /// <summary>End-of-preview TTL: a missed <c>end</c> event must not hold
    /// the kiosk hostage.</summary>
    public const long PreviewTtlMs = 600_000;
    /// <summary>The event name carrying kiosk-settings preview frames.</summary>
    public const string PreviewEvent = "kiosk:preview";
    /// <summary>Settings re-read cadence.</summary>
    public const long SettingsPollMs = 30_000;

    /// <summary>
    /// The layout a themed appearance resolves to for a screen of
    /// <paramref name="widthDp"/>×<paramref name="heightDp"/>: whether the
    /// cart is a resident side column, the grid columns, and the tile width
    /// cap.
    /// </summary>
    public static KioskMenuLayout MenuLayout(KioskAppearance a, int widthDp, int heightDp)
    {
        // Orientation matters only for the default placement: "side" needs just 700dp of width
        // even in portrait, and "bottom" never docks.
        bool landscape = widthDp >= heightDp;
        bool side = a.CartPlacement switch
        {
            "side" => widthDp >= 700,
            "bottom" => false,
            _ => landscape && widthDp >= SideCartMinDp,
        };
        // Column counts outside 1–6, or none, become null rather than being clamped.
        int? explicitCols = a.Columns is >= 1 and <= 6 ? a.Columns : null;

        // Lists get 2 columns when the width left beside any side cart is at least 1200dp. For
        // example, 1600 − 380 = 1220 gives 2 columns, and 1500 − 380 = 1120 gives 1. The tile cap
        // is 0 for lists.
        return a.MenuLayout switch
        {
            "list" => new KioskMenuLayout(
                side,
                widthDp - (side ? SideCartDp : 0) >= 1200 ? 2 : 1,
                0),
            "large" => new KioskMenuLayout(side, explicitCols, 320),
            _ => new KioskMenuLayout(side, explicitCols, 200),
        };
    }

    /// <summary>Accepts a frame only for this location; returns null when the
    /// frame is not for us or has no recognised mode.</summary>
    public static KioskPreviewFrame? ParsePreview(JsonNode? data, string locationId)
    {
        if (data is not JsonObject o)
        {
            return null;
        }
        // Missing or non-string fields read as "" so that later comparisons fail without throwing.
        string S(string k) => o[k] is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String
            ? v.GetValue<string>().Trim()
            : "";
        var loc = S("locationId");
        // A blank local id rejects every frame, so a frame lacking locationId can never match.
        if (string.IsNullOrWhiteSpace(locationId) || loc != locationId)
        {
            return null;
        }
        var mode = S("mode");
        // Any other mode drops the frame. PreviewId may still be "".
        return mode is "draft" or "saved" or "end"
            ? new KioskPreviewFrame(S("previewId"), loc, mode, o["config"])
            : null;
    }

    /// <summary>Invalid colors must not overwrite the spec defaults or crash
    /// the renderer: full <c>#RRGGBB</c> only, no alpha channel. Returns the
    /// opaque ARGB value, or null for an invalid color.</summary>
    public static long? Argb(string? hex) =>
        hex is not null && HexColor.IsMatch(hex)
            ? unchecked(0xFF000000 | long.Parse(hex[1..], System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture))
            : null;

    /// <summary>True once the end-of-preview TTL has elapsed since the last
    /// preview frame.</summary>
    public static bool PreviewExpired(long receivedAtMs, long nowMs) =>
        nowMs - receivedAtMs > PreviewTtlMs;

    /// <summary>Settings are applied immediately only on the attract and
    /// order-type screens — or on the menu screen before the first cart
    /// line, the one non-intrusive moment a customer is actively choosing.</summary>
    public static bool CanApplyNow(KioskStep step, int cartLines) =>
        step is KioskStep.Attract or KioskStep.OrderType ||
        (step == KioskStep.Menu && cartLines == 0);

    /// <summary>
    /// \z rejects a trailing newline that $ would allow. Exactly six digits means "#1A2B3C" yields
    /// 0xFF1A2B3C.
    /// </summary>
    private static readonly Regex HexColor = new(@"^#[0-9A-Fa-f]{6}\z", RegexOptions.CultureInvariant);
}
