namespace Garvora.Pos.Catalog;

/// <summary>A read-only view of ONE resolved layout (the admin's active
/// payload, or <c>null</c> while the catalog hasn't loaded) → boolean
/// reads at the call site. A value with HasLayout == false answers
/// shape-by-name purely: Shows ⇒ true, Order ⇒ empty. Equatable on the
/// resolved layout + FormFactor; a WithPad whose pad is unchanged returns
/// the same instance.</summary>
public sealed class PosScreenView
{
    public static PosScreenView None { get; } = new(null, null);

    private PosScreenView(PosResolvedScreenLayout resolved, PosFormFactor? ff)
    { Resolved = resolved; FormFactor = ff; }

    public PosResolvedScreenLayout Resolved { get; }
    public PosFormFactor? FormFactor { get; }
    public bool HasLayout => Resolved != null;

    /// <summary>
    /// With no layout, every element is shown. Otherwise an element is shown only if its id is not
    /// in Hidden.
    /// </summary>
    public bool Shows(string id) =>
        Resolved == null || !Resolved.Hidden.Contains(id);

    public IReadOnlyList<string> Order(string zone) =>
        Resolved?.Zones.GetValueOrDefault(zone) ?? Array.Empty<string>();

    public PosFunctionPad? Pad => Resolved?.Pad;

    public IReadOnlyList<string>? RowOrder(string row) =>
        Resolved?.RowOrder?.GetValueOrDefault(row);

    /// <summary>
    /// A null layout always yields the shared None, which drops the form factor.
    /// </summary>
    public static PosScreenView Of(PosScreenLayout? layout, PosScreenFlags flags, PosFormFactor ff,
                                   bool functionPad = false, string? sizeClass = null) =>
        layout is null
            ? None
            : new PosScreenView(PosScreenLayouts.Resolve(
                  PosScreenLayouts.PartFor(layout, ff, sizeClass), flags, functionPad), ff);

    /// <summary>Function pad capacity-binding: drawn keys beyond the fitted
    /// pad's capacity are displaced back to their element's default zone —
    /// never onto the pad, never deleted. <paramref name="drawn"/> per
    /// element (null ⇒ all drawn); undrawn keys stay on the pad and take no
    /// capacity. noRoom ⇒ capacity 0 and the result carries no pad.</summary>
    public PosScreenView WithPad(PosFunctionPad fitted, Func<string, bool>? drawn = null, bool noRoom = false)
    {
        // Without a layout or a pad there is nothing to rebind. An unchanged fitted pad returns
        // this same instance, which keeps the view equal to itself. noRoom always rebuilds, even
        // when the pad is unchanged, because capacity drops to 0.
        if (Resolved is not { Pad: { } pad } || (!noRoom && fitted == pad)) return this;
        var capacity = noRoom ? 0 : fitted.Capacity;
        var functions = Resolved.Zones.GetValueOrDefault("functionPad") ?? Array.Empty<string>();
        // These are mutable copies, so the source layout's zone lists are never changed. Ordinal
        // comparison matches the lookups above.
        var zones = Resolved.Zones.ToDictionary(kv => kv.Key, kv => kv.Value.ToList(),
                                                StringComparer.Ordinal);
        var placement = new Dictionary<string, string>(Resolved.Placement, StringComparer.Ordinal);
        var kept = new List<string>();
        int placed = 0;
        foreach (var id in functions)
        {
            bool isDrawn = drawn?.Invoke(id) ?? true;
            // Undrawn keys always stay and never use capacity. Example: capacity 2 with keys a, b
            // (undrawn), c, d keeps a, b and c, and displaces d.
            if (!isDrawn || placed < capacity)
            {
                kept.Add(id);
                if (isDrawn) placed++;
                continue;
            }
            var el = PosScreenCatalog.Element(id);
            // The displaced key goes to the end of its element's default zone, and its placement
            // is updated to match.
            if (el != null && zones.TryGetValue(el.DefaultZone, out var dz))
            { dz.Add(id); placement[id] = el.DefaultZone; }
        }
        // This always writes the functionPad zone, even when the source layout had none.
        zones["functionPad"] = kept;
        return new PosScreenView(new PosResolvedScreenLayout(
            zones.ToDictionary(kv => kv.Key, kv => (IReadOnlyList<string>)kv.Value,
                               StringComparer.Ordinal),
            placement, Resolved.Hidden,
            // noRoom ⇒ the pad surface doesn't render, so no pad is carried.
            noRoom ? null : fitted, Resolved.RowOrder), FormFactor);
    }

    // Equality over the resolved layout + FormFactor.
    public override bool Equals(object? obj) =>
        obj is PosScreenView v
        && v.FormFactor == FormFactor
        && Equals(v.Resolved, Resolved);
    /// <summary>
    /// Hashes the same two parts Equals compares.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Resolved, FormFactor);
}

/// <summary>Admin-authored panel style + accent from the appearance JSON,
/// stored as raw values. The accent is presented readably relative to the
/// panel it paints on (ReadableAccent: pure contrast floor, then
/// luminance-mix fallback); OnAccent picks the readable foreground.
/// Client-side presentation clamp.</summary>
public sealed record PosScreenTheme(string PanelStyle, uint Accent)
{
    /// <summary>The shipped default accent.</summary>
    public const uint DefaultAccent = 0xF97316;

    private static readonly System.Collections.Generic.HashSet<string> PanelStyles =
        new(new[] { "light", "warm", "dark", "navy" }, StringComparer.Ordinal);

    public PosThemeColors? Colors =>
        PosScreenCatalog.Themes.GetValueOrDefault(PanelStyle);

    // navy counts as a dark palette.
    public bool IsDarkPalette => PanelStyle is "dark" or "navy";

    /// <summary>The palette to seed the per-station theme provider: null when
    /// the style's darkness disagrees with the app theme.</summary>
    public PosThemeColors? PaletteFor(bool appDark) =>
        IsDarkPalette == appDark ? Colors : null;

    /// <summary>
    /// Accepts only the seven-character "#RRGGBB" form. "#FFF" and a bare "F97316" both give null.
    /// </summary>
    public static uint? ParseHex(string s) =>
        s.Length == 7 && s[0] == '#'
        && uint.TryParse(s.AsSpan(1), System.Globalization.NumberStyles.HexNumber,
                         null, out var v)
            ? v : null;

    /// <summary>Appearance JSON → theme; rows without panelStyle/accent get
    /// the shipped light/#F97316; any unknown value degrades to those same
    /// defaults (no throw).</summary>
    public static PosScreenTheme Of(System.Text.Json.Nodes.JsonObject? appearance)
    {
        // Non-string JSON values such as numbers, booleans or objects count as absent. A null
        // object reads every key as absent.
        string? S(string k) =>
            appearance?[k] is System.Text.Json.Nodes.JsonValue jv
            && jv.GetValueKind() == System.Text.Json.JsonValueKind.String
                ? jv.GetValue<string>() : null;
        var style = S("panelStyle");
        // An unknown style degrades to light.
        string panel = style != null && PanelStyles.Contains(style)
            ? style : "light";
        var a = S("accent");
        // An accent that is absent or fails to parse falls back to DefaultAccent.
        return new PosScreenTheme(panel, (a != null ? ParseHex(a) : null) ?? DefaultAccent);
    }

    /// <summary>Apply an admin screenAppearance patch ({} ⇒ unchanged): ONLY
    /// present keys override; invalid/unknown degrades per key to the current
    /// value (never throws on garbage).</summary>
    public PosScreenTheme With(System.Text.Json.Nodes.JsonObject patch)
    {
        string? S(string k) =>
            patch[k] is System.Text.Json.Nodes.JsonValue jv
            && jv.GetValueKind() == System.Text.Json.JsonValueKind.String
                ? jv.GetValue<string>() : null;
        var style = S("panelStyle");
        string panel = style != null && PanelStyles.Contains(style)
            ? style : PanelStyle;
        var a = S("accent");
        // Each key falls back on its own, so a bad accent never discards a valid panelStyle.
        return new PosScreenTheme(panel,
            (a != null ? ParseHex(a) : null) ?? Accent);
    }

    // Contrast helpers. ReadableAccent takes the surface it will PAINT ON.
    public static double Luminance(uint rgb)
    {
        double Lin(uint c) { var v = c / 255.0;
            // This is the piecewise sRGB linearisation of one channel scaled to 0..1.
            return v <= 0.03928 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4); }
        return 0.2126 * Lin(rgb >> 16 & 255) + 0.7152 * Lin(rgb >> 8 & 255) + 0.0722 * Lin(rgb & 255);
    }

    public static double Contrast(uint a, uint b)
    {
        var la = Luminance(a); var lb = Luminance(b);
        // The ratio runs from 1 (identical colours) to 21 (white on black: 1.05 / 0.05). The +0.05
        // keeps black from dividing by zero.
        return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
    }

    /// <summary>Linear channel mix a→b at t (MidpointRounding.AwayFromZero).</summary>
    public static uint Mix(uint a, uint b, double t)
    {
        uint Ch(uint c, int sh) => c >> sh & 255;
        uint Blend(int sh) =>
            (uint)Math.Round(Ch(a, sh) + (Ch(b, sh) - (double)Ch(a, sh)) * t,
                             MidpointRounding.AwayFromZero);
        // Each channel is rounded separately. Mixing 0x00 into 0xFF at t=0.5 gives 127.5, which
        // rounds to 128.
        return Blend(16) << 16 | Blend(8) << 8 | Blend(0);
    }

    public static uint ReadableAccent(uint accent, uint surface)
    {
        // 3:1 is the contrast floor. An accent that already meets it is returned unchanged.
        if (Contrast(accent, surface) >= 3) return accent;
        // A dark surface pushes the accent toward white, and a light one pushes it toward black.
        uint lum = Luminance(surface) < 0.5 ? 0xFFFFFFu : 0x000000u;
        // Mix toward white/black in tenths; the extreme stop is the endpoint itself.
        for (int i = 1; i < 10; i++)
        {
            var c = Mix(accent, lum, i / 10.0);
            if (Contrast(c, surface) >= 3) return c;
        }
        // If no mix up to 90% reaches 3:1, the pure endpoint is used.
        return lum;
    }

    /// <summary>The readable foreground ON an accent: white or ink (#111827),
    /// whichever contrasts more with the accent; ties → white.</summary>
    public static uint OnAccent(uint accent) =>
        Contrast(accent, 0xFFFFFF) >= Contrast(accent, 0x111827)
            ? 0xFFFFFFu : 0x111827u;
}
