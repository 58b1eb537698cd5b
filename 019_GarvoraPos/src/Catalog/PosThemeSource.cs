namespace Garvora.Pos.Catalog;

using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// One set of presentation input: panel style, independent light/dark base and accent.
/// </summary>
public sealed record PosThemeSource(string? Id = null, string? Base = null, string? Accent = null)
{
    /// <summary>True when an id or an accent was given.</summary>
    public bool IsSet => Id is not null || Accent is not null;

    /// <summary>Reads `panelStyle`, `themeBase` and `accent` from an appearance object.</summary>
    public static PosThemeSource Of(JsonObject? appearance)
        => appearance is null
            ? new PosThemeSource()
            : new PosThemeSource(
                Str(appearance, "panelStyle"),
                BaseOf(Str(appearance, "themeBase")),
                Str(appearance, "accent"));

    /// <summary>
    /// This source updated by an admin patch: a changed preset resets the independent base, only an
    /// explicit `themeBase` in the same patch survives.
    /// </summary>
    public PosThemeSource With(JsonObject? patch)
    {
        // No patch: the current source is kept unchanged.
        if (patch is null)
        {
            return this;
        }
        var panel = Str(patch, "panelStyle");
        // An explicit light or dark wins. Otherwise the old base survives only if the panel is
        // absent or unchanged. Example: Id "x", Base "dark", patch {panelStyle:"y"} gives a null
        // base, while {panelStyle:"x"} keeps "dark".
        var themeBase = BaseOf(Str(patch, "themeBase")) ?? (panel is null || panel == Id ? Base : null);
        // Absent or blank fields keep their old values, so a patch can set Id or Accent but never
        // clear them.
        return new PosThemeSource(panel ?? Id, themeBase, Str(patch, "accent") ?? Accent);
    }

    /// <summary>
    /// Case-sensitive: "Dark" or "grey" count as no base.
    /// </summary>
    private static string? BaseOf(string? s) => s is "light" or "dark" ? s : null;

    /// <summary>
    /// Only JSON strings count; numbers, booleans and null give null. The value is trimmed, and
    /// blank becomes null.
    /// </summary>
    private static string? Str(JsonObject o, string key)
        => o[key] is JsonValue v && v.GetValueKind() == JsonValueKind.String
            && v.GetValue<string>().Trim() is { Length: > 0 } s ? s : null;
}
