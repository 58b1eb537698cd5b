/*
 * Holds one complete, immutable theme for the point-of-sale UI: color tokens stored as uint
 * values, plus chrome and typography tuning. Every property is required and init-only, so a theme
 * can only be built with an object initializer that sets all of them. Variations come from
 * with-expressions, which copy the record and replace only the chosen members. Colors() pairs each
 * color property with its camelCase token name, and ResourceKey turns such a name into the
 * matching resource key, so a caller can walk Colors() and publish each value under
 * ResourceKey(name). Chrome and type values are not part of that list and are read directly as
 * properties.
 */
namespace Garvora.UI.Theme;

/// <summary>
/// One theme instance: 60 color tokens plus chrome / type tuning.
///
/// Token names are camelCase; the corresponding <see cref="System.Windows.Application"/>
/// resource key is the <c>"Pos." + uppercase-first-letter + rest</c> form
/// (<c>bgApp</c> → <c>Pos.BgApp</c>, <c>focusRingGap</c> → <c>Pos.FocusRingGap</c>).
/// </summary>
public sealed record GarvoraPosTheme
{
    /// <summary>
    /// Id and every other property take part in the record's generated value equality, so two
    /// themes compare equal only when all members match.
    /// </summary>
    public required string Id { get; init; }
    /// <summary>
    /// Two display names are kept side by side; nothing in this type chooses between them.
    /// </summary>
    public required string NameRu { get; init; }
    public required string NameEn { get; init; }
    /// <summary>
    /// IsDark compares Base against the exact lowercase string "dark", so any other spelling counts
    /// as not dark.
    /// </summary>
    public required string Base { get; init; }
    /// <summary>
    /// No range is enforced on MinText or on the other numeric tuning values; whatever the
    /// initializer supplies is stored as is.
    /// </summary>
    public required double MinText { get; init; }

    // ── 60 color tokens ───────────────────────────────────────────────────────
    public required uint BgApp { get; init; }
    /// <summary>
    /// A color property is exposed by name only through its entry in Colors(); one added to this
    /// block without a matching entry there is stored but never appears in that list.
    /// </summary>
    public required uint BgPanel { get; init; }
    public required uint BgSurface { get; init; }
    public required uint BgSurfaceAlt { get; init; }
    public required uint BgStrip { get; init; }
    public required uint BgInput { get; init; }
    public required uint BgOverlay { get; init; }

    public required uint TextPrimary { get; init; }
    public required uint TextSecondary { get; init; }
    public required uint TextMuted { get; init; }
    public required uint TextDisabled { get; init; }

    public required uint Border { get; init; }
    public required uint BorderStrong { get; init; }
    public required uint Divider { get; init; }
    public required uint FocusRing { get; init; }
    public required uint FocusRingGap { get; init; }

    /// <summary>
    /// The accent group has seven slots, while success, warning, danger and info have four each;
    /// Colors() lists the groups in the same order as they are declared here.
    /// </summary>
    public required uint Accent { get; init; }
    public required uint AccentHover { get; init; }
    public required uint AccentPressed { get; init; }
    public required uint OnAccent { get; init; }
    public required uint AccentSoft { get; init; }
    public required uint OnAccentSoft { get; init; }
    public required uint AccentText { get; init; }

    public required uint Success { get; init; }
    public required uint OnSuccess { get; init; }
    public required uint SuccessSoft { get; init; }
    public required uint SuccessText { get; init; }

    public required uint Warning { get; init; }
    public required uint OnWarning { get; init; }
    public required uint WarningSoft { get; init; }
    public required uint WarningText { get; init; }

    public required uint Danger { get; init; }
    public required uint OnDanger { get; init; }
    public required uint DangerSoft { get; init; }
    public required uint DangerText { get; init; }

    public required uint Info { get; init; }
    public required uint OnInfo { get; init; }
    public required uint InfoSoft { get; init; }
    public required uint InfoText { get; init; }

    /// <summary>
    /// The token name in Colors() is the property name with its first letter lowered, e.g.
    /// TileBgHover is listed as "tileBgHover", which ResourceKey turns into "Pos.TileBgHover".
    /// </summary>
    public required uint TileBg { get; init; }
    public required uint TileBgHover { get; init; }
    public required uint TileBgPressed { get; init; }
    public required uint TileBorder { get; init; }
    public required uint TileText { get; init; }
    public required uint TilePrice { get; init; }

    public required uint SelectedBg { get; init; }
    public required uint SelectedBorder { get; init; }
    public required uint SelectedText { get; init; }

    public required uint KeyBg { get; init; }
    public required uint KeyBgHover { get; init; }
    public required uint KeyBgPressed { get; init; }
    public required uint KeyText { get; init; }
    public required uint KeyBorder { get; init; }
    public required uint KeyEdge { get; init; }

    public required uint ChipBg { get; init; }
    public required uint ChipText { get; init; }
    public required uint ChipBorder { get; init; }

    public required uint DisabledBg { get; init; }
    public required uint DisabledText { get; init; }
    public required uint DisabledBorder { get; init; }

    // ── Chrome ────────────────────────────────────────────────────────────────
    public required double BorderWidth { get; init; }
    public required GarvoraPosShadow Shadow1 { get; init; }
    public required GarvoraPosShadow Shadow2 { get; init; }
    public required GarvoraPosGlow Glow { get; init; }
    public required string KeyStyle { get; init; }
    /// <summary>
    /// The radii are independent doubles; nothing checks that they grow from RadiusSm to RadiusXl.
    /// </summary>
    public required double RadiusSm { get; init; }
    public required double RadiusMd { get; init; }
    public required double RadiusLg { get; init; }
    public required double RadiusXl { get; init; }
    public required double RadiusPill { get; init; }

    // ── Type ──────────────────────────────────────────────────────────────────
    public required string FontNumeric { get; init; }
    /// <summary>
    /// Font weights are kept as plain int values, not as a WPF font weight type, so a consumer has
    /// to convert them before use.
    /// </summary>
    public required int WeightRegular { get; init; }
    public required int WeightMedium { get; init; }
    public required int WeightBold { get; init; }
    public required double TypeScale { get; init; }
    public required double IconStroke { get; init; }

    /// <summary>
    /// IsDark is computed on each read rather than stored, so a with-expression that changes Base
    /// also changes IsDark. The == comparison is ordinal and case-sensitive, so "Dark" gives false.
    /// ResourceKey uppercases only the first character with the invariant culture and keeps the
    /// rest, so "focusRingGap" becomes "Pos.FocusRingGap". An empty token makes token[0] throw an
    /// IndexOutOfRangeException. Colors() builds a new list on every call.
    /// </summary>
    public bool IsDark => Base == "dark";

    /// <summary>
    /// Resource key for a camelCase token name (e.g. "bgApp" → "Pos.BgApp").
    /// Single canonical conversion so XAML and code stay in lockstep.
    /// </summary>
    public static string ResourceKey(string token) =>
        "Pos." + char.ToUpperInvariant(token[0]) + token[1..];

    /// <summary>
    /// Every color slot the theme writes, keyed by token name, in a fixed order.
    /// </summary>
    public IReadOnlyList<KeyValuePair<string, uint>> Colors() =>
    [
        new("bgApp", BgApp), new("bgPanel", BgPanel), new("bgSurface", BgSurface),
        new("bgSurfaceAlt", BgSurfaceAlt), new("bgStrip", BgStrip), new("bgInput", BgInput),
        new("bgOverlay", BgOverlay),
        new("textPrimary", TextPrimary), new("textSecondary", TextSecondary),
        new("textMuted", TextMuted), new("textDisabled", TextDisabled),
        new("border", Border), new("borderStrong", BorderStrong), new("divider", Divider),
        new("focusRing", FocusRing), new("focusRingGap", FocusRingGap),
        new("accent", Accent), new("accentHover", AccentHover), new("accentPressed", AccentPressed),
        new("onAccent", OnAccent), new("accentSoft", AccentSoft), new("onAccentSoft", OnAccentSoft),
        new("accentText", AccentText),
        new("success", Success), new("onSuccess", OnSuccess), new("successSoft", SuccessSoft),
        new("successText", SuccessText),
        new("warning", Warning), new("onWarning", OnWarning), new("warningSoft", WarningSoft),
        new("warningText", WarningText),
        new("danger", Danger), new("onDanger", OnDanger), new("dangerSoft", DangerSoft),
        new("dangerText", DangerText),
        new("info", Info), new("onInfo", OnInfo), new("infoSoft", InfoSoft), new("infoText", InfoText),
        new("tileBg", TileBg), new("tileBgHover", TileBgHover), new("tileBgPressed", TileBgPressed),
        new("tileBorder", TileBorder), new("tileText", TileText), new("tilePrice", TilePrice),
        new("selectedBg", SelectedBg), new("selectedBorder", SelectedBorder), new("selectedText", SelectedText),
        new("keyBg", KeyBg), new("keyBgHover", KeyBgHover), new("keyBgPressed", KeyBgPressed),
        new("keyText", KeyText), new("keyBorder", KeyBorder), new("keyEdge", KeyEdge),
        new("chipBg", ChipBg), new("chipText", ChipText), new("chipBorder", ChipBorder),
        new("disabledBg", DisabledBg), new("disabledText", DisabledText), new("disabledBorder", DisabledBorder),
    ];
}
