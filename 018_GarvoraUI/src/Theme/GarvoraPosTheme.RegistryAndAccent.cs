/*
 * Defines six built-in point-of-sale color themes as static GarvoraPosTheme instances, looks them
 * up by id, and recolors a theme around a user-chosen accent. WithAccent parses a "#RRGGBB" string
 * with GarvoraPosAccent.ParseHex, strips alpha from the theme's panel and primary text colors, and
 * passes them to Derive. Derive returns eight packed-RGB tokens in the order listed by Tokens.
 * These get opaque alpha again and replace the accent-related fields in a copy of the theme. The
 * color math works on 0xRRGGBB integers using sRGB luminance and WCAG-style contrast ratios. A
 * theme's MinText sets the ratio that the accent, hover and pressed colors must reach against the
 * button text.
 */
using System;
using System.Collections.Generic;

namespace Garvora.UI.Theme;

/// <summary>
/// GarvoraPOS theme registry + designer accent math.
/// </summary>
public static class GarvoraPosThemes
{
    /// <summary>
    /// Color tokens go through hx, which sets the top byte to 0xFF so they are fully opaque.
    /// BgOverlay is written as a full ARGB literal instead, so its top byte 0x80 gives partial
    /// alpha. Base "light" makes Derive darken for hover and pressed. MinText 4.5 is the contrast
    /// ratio WithAccent enforces for custom accents.
    /// </summary>
    public static readonly GarvoraPosTheme Light = new()
    {
        Id = "light", NameRu = "Светлая", NameEn = "Light", Base = "light",
        MinText = 4.5,
        BgApp = hx(0xF1F3F6), BgPanel = hx(0xFFFFFF), BgSurface = hx(0xFFFFFF),
        BgSurfaceAlt = hx(0xF7F8FA), BgStrip = hx(0xE9ECF1), BgInput = hx(0xFFFFFF),
        BgOverlay = 0x800F172Au,
        TextPrimary = hx(0x111827), TextSecondary = hx(0x374151),
        TextMuted = hx(0x525A68), TextDisabled = hx(0x9CA3AF),
        Border = hx(0xE2E5EA), BorderStrong = hx(0x868F9E), Divider = hx(0xEEF0F3),
        FocusRing = hx(0x2563EB), FocusRingGap = hx(0xFFFFFF),
        Accent = hx(0xC2410C), AccentHover = hx(0x9A3412), AccentPressed = hx(0x7C2D12),
        OnAccent = hx(0xFFFFFF), AccentSoft = hx(0xFFEDD5),
        OnAccentSoft = hx(0x7C2D12), AccentText = hx(0xC2410C),
        Success = hx(0x15803D), OnSuccess = hx(0xFFFFFF),
        SuccessSoft = hx(0xDCFCE7), SuccessText = hx(0x166534),
        Warning = hx(0xB45309), OnWarning = hx(0xFFFFFF),
        WarningSoft = hx(0xFEF3C7), WarningText = hx(0x92400E),
        Danger = hx(0xB91C1C), OnDanger = hx(0xFFFFFF),
        DangerSoft = hx(0xFEE2E2), DangerText = hx(0x991B1B),
        Info = hx(0x1D4ED8), OnInfo = hx(0xFFFFFF),
        InfoSoft = hx(0xDBEAFE), InfoText = hx(0x1E40AF),
        TileBg = hx(0xFFFFFF), TileBgHover = hx(0xF8FAFC), TileBgPressed = hx(0xF1F5F9),
        TileBorder = hx(0xDDE1E7), TileText = hx(0x111827), TilePrice = hx(0x374151),
        SelectedBg = hx(0xFFF7ED), SelectedBorder = hx(0xC2410C), SelectedText = hx(0x7C2D12),
        KeyBg = hx(0xF3F4F6), KeyBgHover = hx(0xE8EAEE), KeyBgPressed = hx(0xD9DCE2),
        KeyText = hx(0x111827), KeyBorder = hx(0xD7DBE1), KeyEdge = hx(0xD7DBE1),
        ChipBg = hx(0xF3F4F6), ChipText = hx(0x1F2937), ChipBorder = hx(0xE2E5EA),
        DisabledBg = hx(0xF3F4F6), DisabledText = hx(0x80878F), DisabledBorder = hx(0xE5E7EB),
        BorderWidth = 1, KeyStyle = "flat",
        Shadow1 = new GarvoraPosShadow(0, 1, 2, 0, 0x0F172Au, 0.06),
        Shadow2 = new GarvoraPosShadow(0, 8, 24, 0, 0x0F172Au, 0.14),
        Glow = null,
        RadiusSm = 6, RadiusMd = 10, RadiusLg = 14, RadiusXl = 20, RadiusPill = 999,
        FontNumeric = "tabular", WeightRegular = 400, WeightMedium = 500, WeightBold = 700,
        TypeScale = 1d, IconStroke = 2d,
    };

    /// <summary>
    /// Base "dark" makes Derive lighten the hover color and lighten onAccentSoft and accentText
    /// toward contrast. Resolve also falls back to this instance when an unknown id comes with
    /// baseTone "dark".
    /// </summary>
    public static readonly GarvoraPosTheme Dark = new()
    {
        Id = "dark", NameRu = "Тёмная", NameEn = "Dark", Base = "dark",
        MinText = 4.5,
        BgApp = hx(0x0B1120), BgPanel = hx(0x151C2C), BgSurface = hx(0x1C2536),
        BgSurfaceAlt = hx(0x222D40), BgStrip = hx(0x111827), BgInput = hx(0x0F1626),
        BgOverlay = 0xA6000000u,
        TextPrimary = hx(0xF1F5F9), TextSecondary = hx(0xCBD5E1),
        TextMuted = hx(0x9AA8BB), TextDisabled = hx(0x5B6678),
        Border = hx(0x2A3548), BorderStrong = hx(0x6B7A90), Divider = hx(0x212B3D),
        FocusRing = hx(0x60A5FA), FocusRingGap = hx(0x0B1120),
        Accent = hx(0xFB923C), AccentHover = hx(0xFDBA74), AccentPressed = hx(0xF97316),
        OnAccent = hx(0x1C1206), AccentSoft = hx(0x3A2414),
        OnAccentSoft = hx(0xFED7AA), AccentText = hx(0xFDBA74),
        Success = hx(0x34D399), OnSuccess = hx(0x062A1C),
        SuccessSoft = hx(0x0F2E24), SuccessText = hx(0x6EE7B7),
        Warning = hx(0xFBBF24), OnWarning = hx(0x2A1D03),
        WarningSoft = hx(0x33270C), WarningText = hx(0xFCD34D),
        Danger = hx(0xF87171), OnDanger = hx(0x2A0909),
        DangerSoft = hx(0x3A1717), DangerText = hx(0xFCA5A5),
        Info = hx(0x60A5FA), OnInfo = hx(0x071A33),
        InfoSoft = hx(0x172A47), InfoText = hx(0x93C5FD),
        TileBg = hx(0x1C2536), TileBgHover = hx(0x243047), TileBgPressed = hx(0x2B3852),
        TileBorder = hx(0x2A3548), TileText = hx(0xF1F5F9), TilePrice = hx(0xCBD5E1),
        SelectedBg = hx(0x3A2414), SelectedBorder = hx(0xFB923C), SelectedText = hx(0xFED7AA),
        KeyBg = hx(0x243047), KeyBgHover = hx(0x2B3852), KeyBgPressed = hx(0x34425F),
        KeyText = hx(0xF1F5F9), KeyBorder = hx(0x34425F), KeyEdge = hx(0x34425F),
        ChipBg = hx(0x222D40), ChipText = hx(0xE2E8F0), ChipBorder = hx(0x2F3B52),
        DisabledBg = hx(0x1A2232), DisabledText = hx(0x6E7A8D), DisabledBorder = hx(0x2A3548),
        BorderWidth = 1, KeyStyle = "flat",
        Shadow1 = new GarvoraPosShadow(0, 1, 2, 0, 0x000000u, 0.40),
        Shadow2 = new GarvoraPosShadow(0, 12, 32, 0, 0x000000u, 0.50),
        Glow = null,
        RadiusSm = 6, RadiusMd = 10, RadiusLg = 14, RadiusXl = 20, RadiusPill = 999,
        FontNumeric = "tabular", WeightRegular = 400, WeightMedium = 500, WeightBold = 700,
        TypeScale = 1d, IconStroke = 2d,
    };

    /// <summary>Hi-Tech — near-black surfaces, cyan accent with glow, outlined keys.</summary>
    public static readonly GarvoraPosTheme Hitech = new()
    {
        Id = "hitech", NameRu = "Hi-Tech", NameEn = "Hi-Tech", Base = "dark",
        MinText = 4.5,
        BgApp = hx(0x07090C), BgPanel = hx(0x0E1116), BgSurface = hx(0x13171D),
        BgSurfaceAlt = hx(0x181D25), BgStrip = hx(0x0A0D11), BgInput = hx(0x0A0D11),
        BgOverlay = 0xB3000000u,
        TextPrimary = hx(0xE6EDF3), TextSecondary = hx(0xB4C0CC),
        TextMuted = hx(0x8796A5), TextDisabled = hx(0x4A5563),
        Border = hx(0x232A33), BorderStrong = hx(0x5A6878), Divider = hx(0x1A2028),
        FocusRing = hx(0x22D3EE), FocusRingGap = hx(0x07090C),
        Accent = hx(0x22D3EE), AccentHover = hx(0x67E8F9), AccentPressed = hx(0x06B6D4),
        OnAccent = hx(0x031418), AccentSoft = hx(0x0B2A30),
        OnAccentSoft = hx(0xA5F3FC), AccentText = hx(0x67E8F9),
        Success = hx(0x4ADE80), OnSuccess = hx(0x03210F),
        SuccessSoft = hx(0x0C2416), SuccessText = hx(0x86EFAC),
        Warning = hx(0xFACC15), OnWarning = hx(0x241D02),
        WarningSoft = hx(0x2A2408), WarningText = hx(0xFDE047),
        Danger = hx(0xFB7185), OnDanger = hx(0x2A0710),
        DangerSoft = hx(0x2E1118), DangerText = hx(0xFDA4AF),
        Info = hx(0x38BDF8), OnInfo = hx(0x04202E),
        InfoSoft = hx(0x0B2433), InfoText = hx(0x7DD3FC),
        TileBg = hx(0x13171D), TileBgHover = hx(0x182029), TileBgPressed = hx(0x1C2631),
        TileBorder = hx(0x26303B), TileText = hx(0xE6EDF3), TilePrice = hx(0x67E8F9),
        SelectedBg = hx(0x0B2A30), SelectedBorder = hx(0x22D3EE), SelectedText = hx(0xCFFAFE),
        KeyBg = hx(0x161B22), KeyBgHover = hx(0x1C232C), KeyBgPressed = hx(0x0B2A30),
        KeyText = hx(0xE6EDF3), KeyBorder = hx(0x2A3440), KeyEdge = hx(0x2A3440),
        ChipBg = hx(0x161B22), ChipText = hx(0xCBD5E1), ChipBorder = hx(0x2A3440),
        DisabledBg = hx(0x0F1318), DisabledText = hx(0x5E6B7A), DisabledBorder = hx(0x1E252E),
        BorderWidth = 1, KeyStyle = "outline",
        Shadow1 = null,
        Shadow2 = new GarvoraPosShadow(0, 16, 40, 0, 0x000000u, 0.60),
        Glow = new GarvoraPosGlow(0x22D3EEu, 12d, 0.35, 1d),
        RadiusSm = 4, RadiusMd = 6, RadiusLg = 8, RadiusXl = 12, RadiusPill = 999,
        FontNumeric = "mono", WeightRegular = 400, WeightMedium = 500, WeightBold = 600,
        TypeScale = 1d, IconStroke = 1.75,
    };

    /// <summary>Warm — cream canvas (#F4ECE1), burnt-orange CTA.</summary>
    public static readonly GarvoraPosTheme Warm = new()
    {
        Id = "warm", NameRu = "Тёплая", NameEn = "Warm", Base = "light",
        MinText = 4.5,
        BgApp = hx(0xF4ECE1), BgPanel = hx(0xFFFAF3), BgSurface = hx(0xFFFDF9),
        BgSurfaceAlt = hx(0xFBF3E8), BgStrip = hx(0xEFE2D0), BgInput = hx(0xFFFDF9),
        BgOverlay = 0x802A1E14u,
        TextPrimary = hx(0x2E241C), TextSecondary = hx(0x4E3F33),
        TextMuted = hx(0x6A5645), TextDisabled = hx(0xB3A291),
        Border = hx(0xE8D9C5), BorderStrong = hx(0x9A8470), Divider = hx(0xF1E6D7),
        FocusRing = hx(0x1D4ED8), FocusRingGap = hx(0xFFFAF3),
        Accent = hx(0xB4410F), AccentHover = hx(0x9A3412), AccentPressed = hx(0x7C2D12),
        OnAccent = hx(0xFFFFFF), AccentSoft = hx(0xFBE3D3),
        OnAccentSoft = hx(0x6B2A0C), AccentText = hx(0xA33A0D),
        Success = hx(0x3B7A1E), OnSuccess = hx(0xFFFFFF),
        SuccessSoft = hx(0xE5F2DC), SuccessText = hx(0x2F5F18),
        Warning = hx(0xA65A07), OnWarning = hx(0xFFFFFF),
        WarningSoft = hx(0xFBEBCB), WarningText = hx(0x7A4204),
        Danger = hx(0xB3261E), OnDanger = hx(0xFFFFFF),
        DangerSoft = hx(0xF9DEDC), DangerText = hx(0x8C1D18),
        Info = hx(0x2B5C9E), OnInfo = hx(0xFFFFFF),
        InfoSoft = hx(0xDFE9F5), InfoText = hx(0x234C82),
        TileBg = hx(0xFFFDF9), TileBgHover = hx(0xFFF6EA), TileBgPressed = hx(0xFBEEDC),
        TileBorder = hx(0xEADBC8), TileText = hx(0x2E241C), TilePrice = hx(0x5A4535),
        SelectedBg = hx(0xFBE3D3), SelectedBorder = hx(0xB4410F), SelectedText = hx(0x6B2A0C),
        KeyBg = hx(0xF6EBDD), KeyBgHover = hx(0xF0E1CD), KeyBgPressed = hx(0xE8D4BB),
        KeyText = hx(0x2E241C), KeyBorder = hx(0xE3D0B8), KeyEdge = hx(0xD9C2A5),
        ChipBg = hx(0xF6EBDD), ChipText = hx(0x3E3128), ChipBorder = hx(0xE8D9C5),
        DisabledBg = hx(0xF3EADF), DisabledText = hx(0x927D69), DisabledBorder = hx(0xE8D9C5),
        BorderWidth = 1, KeyStyle = "soft",
        Shadow1 = new GarvoraPosShadow(0, 1, 3, 0, 0x5A3E28u, 0.08),
        Shadow2 = new GarvoraPosShadow(0, 10, 28, 0, 0x5A3E28u, 0.16),
        Glow = null,
        RadiusSm = 8, RadiusMd = 12, RadiusLg = 18, RadiusXl = 24, RadiusPill = 999,
        FontNumeric = "tabular", WeightRegular = 400, WeightMedium = 500, WeightBold = 700,
        TypeScale = 1d, IconStroke = 2d,
    };

    /// <summary>Contrast — WCAG AAA high contrast; black on white, near-square.</summary>
    public static readonly GarvoraPosTheme Contrast = new()
    {
        Id = "contrast", NameRu = "Контраст", NameEn = "High contrast", Base = "light",
        MinText = 7d,
        BgApp = hx(0xFFFFFF), BgPanel = hx(0xFFFFFF), BgSurface = hx(0xFFFFFF),
        BgSurfaceAlt = hx(0xF2F2F2), BgStrip = hx(0xEBEBEB), BgInput = hx(0xFFFFFF),
        BgOverlay = 0xCC000000u,
        TextPrimary = hx(0x000000), TextSecondary = hx(0x1A1A1A),
        TextMuted = hx(0x333333), TextDisabled = hx(0x595959),
        Border = hx(0x000000), BorderStrong = hx(0x000000), Divider = hx(0x4D4D4D),
        FocusRing = hx(0x000000), FocusRingGap = hx(0xFFD400),
        Accent = hx(0x0B3D91), AccentHover = hx(0x072B6A), AccentPressed = hx(0x051F4D),
        OnAccent = hx(0xFFFFFF), AccentSoft = hx(0xDCE6F7),
        OnAccentSoft = hx(0x051F4D), AccentText = hx(0x0B3D91),
        Success = hx(0x00602A), OnSuccess = hx(0xFFFFFF),
        SuccessSoft = hx(0xD6F5E0), SuccessText = hx(0x004D21),
        Warning = hx(0x6B4100), OnWarning = hx(0xFFFFFF),
        WarningSoft = hx(0xFFF0C2), WarningText = hx(0x5C3700),
        Danger = hx(0xA00000), OnDanger = hx(0xFFFFFF),
        DangerSoft = hx(0xFFE0E0), DangerText = hx(0x7F0000),
        Info = hx(0x003F9E), OnInfo = hx(0xFFFFFF),
        InfoSoft = hx(0xDCE8FF), InfoText = hx(0x002F78),
        TileBg = hx(0xFFFFFF), TileBgHover = hx(0xF2F2F2), TileBgPressed = hx(0xE0E0E0),
        TileBorder = hx(0x000000), TileText = hx(0x000000), TilePrice = hx(0x000000),
        SelectedBg = hx(0x000000), SelectedBorder = hx(0x000000), SelectedText = hx(0xFFFFFF),
        KeyBg = hx(0xFFFFFF), KeyBgHover = hx(0xEDEDED), KeyBgPressed = hx(0xD6D6D6),
        KeyText = hx(0x000000), KeyBorder = hx(0x000000), KeyEdge = hx(0x000000),
        ChipBg = hx(0xFFFFFF), ChipText = hx(0x000000), ChipBorder = hx(0x000000),
        DisabledBg = hx(0xEDEDED), DisabledText = hx(0x595959), DisabledBorder = hx(0x8C8C8C),
        BorderWidth = 2, KeyStyle = "outline",
        Shadow1 = null,
        Shadow2 = new GarvoraPosShadow(0, 0, 0, 3, 0x000000u, 1.00),
        Glow = null,
        RadiusSm = 4, RadiusMd = 6, RadiusLg = 8, RadiusXl = 10, RadiusPill = 999,
        FontNumeric = "tabular", WeightRegular = 500, WeightMedium = 600, WeightBold = 800,
        TypeScale = 1.125, IconStroke = 2.5,
    };

    /// <summary>Navy — terminal look: deep navy panels, amber accents, raised keys.</summary>
    public static readonly GarvoraPosTheme Navy = new()
    {
        Id = "navy", NameRu = "Терминал", NameEn = "Terminal", Base = "dark",
        MinText = 4.5,
        BgApp = hx(0x081729), BgPanel = hx(0x0F2440), BgSurface = hx(0x0B1D33),
        BgSurfaceAlt = hx(0x133052), BgStrip = hx(0x1B3A5C), BgInput = hx(0x081729),
        BgOverlay = 0xB3020A14u,
        TextPrimary = hx(0xE6EEF7), TextSecondary = hx(0xC3D3E4),
        TextMuted = hx(0xA0B6CC), TextDisabled = hx(0x4E6782),
        Border = hx(0x24466B), BorderStrong = hx(0x6187AF), Divider = hx(0x1A3657),
        FocusRing = hx(0x7DD3FC), FocusRingGap = hx(0x081729),
        Accent = hx(0xF59E0B), AccentHover = hx(0xFBBF24), AccentPressed = hx(0xD97706),
        OnAccent = hx(0x1A1205), AccentSoft = hx(0x3B2A0B),
        OnAccentSoft = hx(0xFDE68A), AccentText = hx(0xFBBF24),
        Success = hx(0x34D399), OnSuccess = hx(0x04231A),
        SuccessSoft = hx(0x0E3A33), SuccessText = hx(0x6EE7B7),
        Warning = hx(0xFBBF24), OnWarning = hx(0x261A02),
        WarningSoft = hx(0x3B2F0E), WarningText = hx(0xFDE68A),
        Danger = hx(0xF87171), OnDanger = hx(0x2B0A0A),
        DangerSoft = hx(0x3E1A24), DangerText = hx(0xFCA5A5),
        Info = hx(0x7DD3FC), OnInfo = hx(0x05213A),
        InfoSoft = hx(0x12365A), InfoText = hx(0xBAE6FD),
        TileBg = hx(0x133052), TileBgHover = hx(0x183A61), TileBgPressed = hx(0x1F4570),
        TileBorder = hx(0x2A5280), TileText = hx(0xF1F6FB), TilePrice = hx(0xFBBF24),
        SelectedBg = hx(0x3B2A0B), SelectedBorder = hx(0xF59E0B), SelectedText = hx(0xFDE68A),
        KeyBg = hx(0x1B3A5C), KeyBgHover = hx(0x21456C), KeyBgPressed = hx(0x13304F),
        KeyText = hx(0xF1F6FB), KeyBorder = hx(0x2E5683), KeyEdge = hx(0x061325),
        ChipBg = hx(0x133052), ChipText = hx(0xD7E3EF), ChipBorder = hx(0x2A5280),
        DisabledBg = hx(0x0E2238), DisabledText = hx(0x647F9B), DisabledBorder = hx(0x1E3B5C),
        BorderWidth = 1, KeyStyle = "raised",
        Shadow1 = new GarvoraPosShadow(0, 2, 0, 0, 0x020A14u, 0.6),
        Shadow2 = new GarvoraPosShadow(0, 10, 24, 0, 0x000000u, 0.50),
        Glow = null,
        RadiusSm = 2, RadiusMd = 4, RadiusLg = 6, RadiusXl = 8, RadiusPill = 999,
        FontNumeric = "tabular", WeightRegular = 400, WeightMedium = 600, WeightBold = 700,
        TypeScale = 1d, IconStroke = 2d,
    };

    /// <summary>The six POS themes in designer order.</summary>
    public static readonly IReadOnlyList<GarvoraPosTheme> All =
        [Light, Dark, Hitech, Warm, Contrast, Navy];

    /// <summary>id → theme; null for custom/unknown.</summary>
    public static GarvoraPosTheme? ById(string id)
    {
        // Linear scan over the six entries in All using string ==, which is an ordinal,
        // case-sensitive match, so "Dark" does not find "dark". A null id matches nothing, because
        // every built-in Id is a non-null literal.
        foreach (var t in All)
            if (t.Id == id) return t;
        // Reached for custom, misspelled or null ids; callers such as Resolve treat null as "not a
        // built-in theme".
        return null;
    }

    /// <summary>
    /// Resolve: id → theme; unknown/null → base tone (Dark for "dark",
    /// otherwise Light).
    /// </summary>
    public static GarvoraPosTheme Resolve(string? id, string? baseTone = null)
        => ById(id!) ?? (baseTone == "dark" ? Dark : Light);

    /// <summary>
    /// Applies a custom accent. Returns the theme unchanged for an unparsable
    /// accent, and null if the accent can't reach minText contrast against
    /// either foreground (#ffffff / #111111).
    /// </summary>
    public static GarvoraPosTheme? WithAccent(GarvoraPosTheme theme, string? accentHex)
    {
        // ParseHex accepts only the exact seven-character "#RRGGBB" form, so shorthand,
        // alpha-bearing or '#'-less strings count as unparsable here.
        var accent = GarvoraPosAccent.ParseHex(accentHex);
        // An unparsable accent is not an error: the caller gets the same theme instance back,
        // unmodified.
        if (accent is null) return theme;

        // Derive works on packed RGB without alpha, so the & 0xFFFFFF masks drop the opaque top
        // byte that hx put on BgPanel and TextPrimary. Left in place, that byte would shift the
        // channel extraction in Ch.
        var d = GarvoraPosAccent.Derive(
            theme.Base, theme.MinText,
            theme.BgPanel & 0xFFFFFF, theme.TextPrimary & 0xFFFFFF, accent.Value);
        // Null means the accent cannot reach MinText against either #ffffff or #111111. This
        // result differs from the unparsable case above, so callers must check for null
        // separately.
        if (d is null) return null;

        // Restores full opacity on each derived color, the same OR that hx applies to the built-in
        // tokens.
        uint C(uint rgb) => 0xFF000000u | rgb;
        // The with expression builds a copy, so the shared static theme instances are never
        // altered. Indices 0–7 follow the order of Derive's return array and of
        // GarvoraPosAccent.Tokens. Every other token is carried over from the source theme.
        return theme with
        {
            Accent = C(d[0]), AccentHover = C(d[1]), AccentPressed = C(d[2]),
            OnAccent = C(d[3]), AccentSoft = C(d[4]), OnAccentSoft = C(d[5]),
            AccentText = C(d[6]), SelectedBorder = C(d[7]),
        };
    }

    /// <summary>
    /// Adds opaque alpha to a 0xRRGGBB literal. For example, 0x2563EB becomes 0xFF2563EB.
    /// </summary>
    internal static uint hx(uint rgb) => 0xFF000000u | rgb;
}

/// <summary>
/// Designer accent derivation (WCAG luminance contrast on packed 0xRRGGBB
/// values). Contrast requirement: the accent must reach minText against the
/// better of #ffffff/#111111, which becomes the button text.
/// </summary>
public static class GarvoraPosAccent
{
    /// <summary>
    /// Extracts one 8-bit channel as a double in 0–255: shift 16 is red, 8 is green, 0 is blue.
    /// Higher bits are masked off, so an alpha byte would be ignored.
    /// </summary>
    private static double Ch(uint rgb, int s) => (rgb >> s) & 0xFF;
    /// <summary>
    /// Reassembles channels into 0xRRGGBB. It relies on each argument already being in 0–255, which
    /// Darken, Lighten and Mix keep for p and t between 0 and 1.
    /// </summary>
    private static uint Pack(int r, int g, int b)
        => (uint)((r << 16) | (g << 8) | b);
    /// <summary>
    /// Rounds half up: 170.5 becomes 171 and 2.49 becomes 2. All channel arithmetic below goes
    /// through this rule.
    /// </summary>
    private static int Rnd(double x) => (int)Math.Floor(x + 0.5);

    public static uint? ParseHex(string? s)
    {
        // Rejects null, any length other than 7, and a missing leading '#', so "#FFF" and
        // "#RRGGBBAA" both yield null.
        if (s is null || s.Length != 7 || s[0] != '#') return null;
        // Uri.IsHexDigit accepts both upper- and lower-case hex, so "#c2410c" and "#C2410C" parse
        // alike.
        for (int i = 1; i < 7; i++)
            if (!Uri.IsHexDigit(s[i])) return null;
        // Six hex digits cannot exceed 0xFFFFFF, so the conversion cannot overflow. The result
        // carries no alpha.
        return Convert.ToUInt32(s[1..], 16);
    }

    /// <summary>
    /// Scales each channel toward 0 by fraction p. With p = 0.12, 0xC2410C gives 194·0.88 = 170.72
    /// → 171, 65·0.88 = 57.2 → 57, and 12·0.88 = 10.56 → 11, which is 0xAB390B.
    /// </summary>
    public static uint Darken(uint rgb, double p) => Pack(
        Rnd(Ch(rgb, 16) * (1 - p)), Rnd(Ch(rgb, 8) * (1 - p)), Rnd(Ch(rgb, 0) * (1 - p)));

    /// <summary>
    /// Moves each channel toward 255 by fraction p of the remaining gap. With p = 0.12, 0x22D3EE
    /// gives 34+221·0.12 = 60.52 → 61, 211+44·0.12 = 216.28 → 216, and 238+17·0.12 = 240.04 → 240,
    /// which is 0x3DD8F0.
    /// </summary>
    public static uint Lighten(uint rgb, double p) => Pack(
        Rnd(Ch(rgb, 16) + (255 - Ch(rgb, 16)) * p),
        Rnd(Ch(rgb, 8) + (255 - Ch(rgb, 8)) * p),
        Rnd(Ch(rgb, 0) + (255 - Ch(rgb, 0)) * p));

    /// <summary>
    /// Linear blend where t is the weight of a and 1 − t the weight of b. For example,
    /// Mix(0xC2410C, 0xFFFFFF, 0.16) gives 245, 225, 216, which is 0xF5E1D8.
    /// </summary>
    public static uint Mix(uint a, uint b, double t) => Pack(
        Rnd(Ch(a, 16) * t + Ch(b, 16) * (1 - t)),
        Rnd(Ch(a, 8) * t + Ch(b, 8) * (1 - t)),
        Rnd(Ch(a, 0) * t + Ch(b, 0) * (1 - t)));

    /// <summary>
    /// Converts an 8-bit sRGB channel to linear light before luminance is weighted.
    /// </summary>
    private static double Lin(double c)
    {
        double v = c / 255d;
        // Small values use the linear segment of the sRGB transfer curve; the rest use the 2.4
        // power segment.
        return v <= 0.04045 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
    }

    /// <summary>
    /// Relative luminance with weights summing to 1, so white gives 1 and black gives 0. For
    /// reference, #111111 comes out near 0.0056.
    /// </summary>
    public static double Luminance(uint rgb)
        => 0.2126 * Lin(Ch(rgb, 16)) + 0.7152 * Lin(Ch(rgb, 8)) + 0.0722 * Lin(Ch(rgb, 0));

    /// <summary>
    /// The ratio is symmetric in a and b and ranges from 1 (equal colors) to 21 (black on white).
    /// White on #111111 is about 1.05/0.0556 ≈ 18.9.
    /// </summary>
    public static double Contrast(uint a, uint b)
    {
        double l1 = Luminance(a), l2 = Luminance(b);
        // The 0.05 offsets keep the division finite when the darker color is pure black.
        return (Math.Max(l1, l2) + 0.05) / (Math.Min(l1, l2) + 0.05);
    }

    /// <summary>Darken or lighten fg until contrast with bg ≥ min (null if impossible).</summary>
    private static uint? TowardContrast(uint fg, uint bg, double min, bool toDark)
    {
        // Tries 51 steps of 2%. Step 0 tests fg unchanged, and step 50 uses p = 1.0, which reaches
        // pure black when darkening or pure white when lightening. The first passing step is
        // returned, so the result is the smallest adjustment that meets min.
        for (int i = 0; i <= 50; i++)
        {
            uint c = toDark ? Darken(fg, i * 0.02) : Lighten(fg, i * 0.02);
            // The 1e-9 tolerance lets a ratio that computes to 4.4999999999 through floating-point
            // rounding still count as 4.5. The same tolerance appears in every threshold check in
            // Derive.
            if (Contrast(c, bg) + 1e-9 >= min) return c;
        }
        // Null only when even full black or full white misses min against bg. Derive then
        // substitutes textPrimary.
        return null;
    }

    /// <summary>
    /// The 8 follower tokens for accent overrides (packed RGB, no alpha) or null
    /// when the accent can't reach minText (contrast-guard strategy).
    /// </summary>
    public static uint[]? Derive(string baseTone, double minText,
        uint bgPanel, uint textPrimary, uint accent)
    {
        // Picks the button text color with the higher contrast against the accent; a tie goes to
        // white.
        uint onAccent = Contrast(0xFFFFFFu, accent) >= Contrast(0x111111u, accent)
            ? 0xFFFFFFu : 0x111111u;
        // The better of the two ratios, which is the contrast of onAccent against the accent
        // itself.
        double photo = Math.Max(Contrast(0xFFFFFFu, accent), Contrast(0x111111u, accent));
        // The Contrast theme's MinText of 7 rejects more accents than the 4.5 used elsewhere.
        // Rejection returns null before any other token is computed.
        if (photo + 1e-9 < minText) return null;

        // Any baseTone other than exactly "light" follows the dark rules.
        bool light = baseTone == "light";
        // Light bases darken by 12% for hover; dark bases lighten by 12%.
        uint hover = light ? Darken(accent, 0.12) : Lighten(accent, 0.12);
        // Pressed goes darker than hover on light bases (22%). On dark bases it darkens slightly
        // (8%), so it contrasts with the lightened hover.
        uint pressed = light ? Darken(accent, 0.22) : Darken(accent, 0.08);
        // If the first shift breaks contrast with onAccent, the same amount is tried in the
        // opposite direction.
        if (Contrast(onAccent, hover) + 1e-9 < minText)
            hover = light ? Lighten(accent, 0.12) : Darken(accent, 0.12);
        // Same retry for pressed: light bases lighten 22% instead, and dark bases lighten 8%
        // instead.
        if (Contrast(onAccent, pressed) + 1e-9 < minText)
            pressed = light ? Lighten(accent, 0.22) : Lighten(accent, 0.08);
        if (Contrast(onAccent, hover) + 1e-9 < minText) hover = accent;
        if (Contrast(onAccent, pressed) + 1e-9 < minText) pressed = accent;

        // A pale (light base) or deep (dark base) tint made of 16% accent and 84% panel color,
        // used as a soft background.
        uint accentSoft = Mix(accent, bgPanel, 0.16);
        // Text on the soft tint starts from the accent and moves darker on light bases or lighter
        // on dark bases until it meets minText. If no step works, it falls back to the theme's
        // primary text color, which is not re-checked.
        uint onAccentSoft = TowardContrast(accent, accentSoft, minText, light)
                            ?? textPrimary;
        // Accent-colored text on the plain panel, derived the same way against bgPanel and with
        // the same textPrimary fallback.
        uint accentText = TowardContrast(accent, bgPanel, minText, light)
                          ?? textPrimary;

        // Eight entries in Tokens order. The last slot, selectedBorder, reuses the accent
        // unchanged.
        return new[] { accent, hover, pressed, onAccent, accentSoft, onAccentSoft,
                       accentText, accent };
    }

    /// <summary>Designer token names aligned with <see cref="Derive"/>.</summary>
    public static readonly IReadOnlyList<string> Tokens =
        ["accent", "accentHover", "accentPressed", "onAccent",
         "accentSoft", "onAccentSoft", "accentText", "selectedBorder"];
}
