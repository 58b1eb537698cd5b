using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Garvora.Orders.Kiosk;

/// <summary>
/// Per-venue kiosk APPEARANCE:
/// orientation / menu layout / columns / categories / cart / descriptions / theme / accent / attract.
///
/// The settings blob is untrusted: a stale or malformed value must reach the customer as a DEFAULT,
/// never a crash — and a non-https image URL is rejected here, not trusted downstream.
/// </summary>
public sealed partial record KioskAppearance
{
    /// <summary>
    /// These sets use the default case-sensitive comparer, so "Dark" is not a valid theme.
    /// </summary>
    private static readonly HashSet<string> Orientations = ["auto", "portrait", "landscape"];
    private static readonly HashSet<string> Layouts = ["grid", "list", "large"];
    private static readonly HashSet<string> Navs = ["sidebar", "tabs", "scroll"];
    private static readonly HashSet<string> Carts = ["auto", "bottom", "side"];
    private static readonly HashSet<string> Themes = ["light", "dark"];

    /// <summary>
    /// Only the full #rrggbb form passes. Shorthand #fff and #rrggbbaa fall back to null.
    /// </summary>
    [GeneratedRegex("^#[0-9A-Fa-f]{6}$")]
    private static partial Regex ColorRe();

    public string Orientation { get; init; } = "auto";
    public string MenuLayout { get; init; } = "grid";
    public int Columns { get; init; } = 0;     // 0 = auto, 1–6 fixed
    public string CategoryNav { get; init; } = "sidebar";
    public string CartPlacement { get; init; } = "auto";
    public bool ShowPhotos { get; init; } = true;
    public bool? ShowDescriptions { get; init; }   // null = auto (grid → off, else on)
    public bool HideSoldOut { get; init; } = false;
    public float TextScale { get; init; } = 1.0f;
    public string Theme { get; init; } = "light";
    public string AccentColor { get; init; }        // #rrggbb or null

    // ─── attract mode ──────────────────────────────
    public string AttractTitle { get; init; }
    public string AttractSubtitle { get; init; }
    public string AttractImageUrl { get; init; }
    public bool AttractShowLogo { get; init; } = false;

    /// <summary>
    /// When unset, descriptions are hidden for "grid" and shown for "list" and "large".
    /// </summary>
    public bool Descriptions => ShowDescriptions ?? MenuLayout != "grid";

    /// <summary>
    /// Parse the kiosk settings object. NEVER throws — a bad value falls back to its default.
    /// Unknown enum → default; columns outside 0…6 → 0; textScale clamps to 0.85…1.5; colour must match
    /// the strict pattern; attractImageUrl must be https.
    /// </summary>
    public static KioskAppearance Of(JsonNode raw)
    {
        var o = raw as JsonObject;
        // Any value outside the allowed set, including a differently cased one, yields def.
        string Enum(string k, HashSet<string> allowed, string def)
            => KioskJson.Str(KioskJson.Get(o, k)) is { } v && allowed.Contains(v) ? v : def;
        // A missing or non-object blob gives all defaults.
        if (o == null) return new KioskAppearance();
        var attract = KioskJson.Get(o, "attract") as JsonObject;
        // A value outside 0…6 becomes 0 (auto), e.g. 7 → 0 and -1 → 0.
        var columns = KioskJson.Num(KioskJson.Get(o, "columns")) is { } cn ? KioskJson.ToInt(cn) : (int?)null;
        // textScale clamps, e.g. 2.0 → 1.5 and 0.5 → 0.85, and is 1.0 when absent. showPhotos is
        // true unless explicitly false. The title and subtitle are cut to 80 and 120 chars.
        return new KioskAppearance
        {
            Orientation = Enum("orientation", Orientations, "auto"),
            MenuLayout = Enum("menuLayout", Layouts, "grid"),
            Columns = columns is >= 0 and <= 6 ? columns.Value : 0,
            CategoryNav = Enum("categoryNav", Navs, "sidebar"),
            CartPlacement = Enum("cartPlacement", Carts, "auto"),
            ShowPhotos = KioskJson.BoolOrNull(KioskJson.Get(o, "showPhotos")) != false,
            ShowDescriptions = KioskJson.BoolOrNull(KioskJson.Get(o, "showDescriptions")),
            HideSoldOut = KioskJson.BoolOrNull(KioskJson.Get(o, "hideSoldOut")) == true,
            TextScale = (float)Math.Clamp(KioskJson.Num(KioskJson.Get(o, "textScale")) ?? 1.0, 0.85, 1.5),
            Theme = Enum("theme", Themes, "light"),
            AccentColor = KioskJson.Str(KioskJson.Get(o, "accentColor")) is { } c && ColorRe().IsMatch(c) ? c : null,
            AttractTitle = Take(KioskJson.Str(KioskJson.Get(attract, "title")), 80),
            AttractSubtitle = Take(KioskJson.Str(KioskJson.Get(attract, "subtitle")), 120),
            AttractImageUrl = KioskJson.Str(KioskJson.Get(attract, "backgroundImageUrl")) is { } u && u.StartsWith("https://", StringComparison.Ordinal) ? u : null,
            AttractShowLogo = KioskJson.BoolOrNull(KioskJson.Get(attract, "showLogo")) == true,
        };
    }

    /// <summary>
    /// Length counts UTF-16 chars, and null stays null, e.g. a 100-char title keeps its first 80.
    /// </summary>
    private static string Take(string s, int n) => s is null ? null : s.Length <= n ? s : s[..n];
}
