using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Pos.Display;
using Garvora.Pos.Service.Arrange;

namespace Garvora.Pos.Catalog;

/// <summary>The POS taking-screen preferences in one place, so the view needs no
/// per-feature call. Property defaults are the in-code fallbacks.</summary>
public sealed record PosViewSettings
{
    /// <summary>True → show the guest-count quick row. <see cref="GuestCountSet"/> says
    /// whether the value was actually saved.</summary>
    public bool ShowGuestCount { get; init; }

    /// <summary>True → the POS shows its own product-code entry numpad.</summary>
    public bool ShowCodeNumpad { get; init; }

    /// <summary>True → the per-line guest assignment is shown.</summary>
    public bool ShowGuestAssign { get; init; }

    /// <summary>True → per-line notes are offered.</summary>
    public bool ShowLineNotes { get; init; } = true;

    /// <summary>True → the order note field is offered.</summary>
    public bool ShowOrderNote { get; init; } = true;

    /// <summary>True ⇔ some layer saved the guest-count setting (not just computed it).</summary>
    public bool GuestCountSet { get; init; }

    /// <summary>True ⇔ some layer saved <c>showGuestAssign</c>, the same rule as
    /// <see cref="GuestCountSet"/>.</summary>
    public bool GuestAssignSet { get; init; }

    /// <summary>True → the order type is a choice made on every ticket via a toggle;
    /// false ⇒ the slot only shows the type.</summary>
    public bool ShowOrderTypeToggle { get; init; } = true;

    /// <summary>The coursing prompt settings.</summary>
    public CoursingSettings Coursing { get; init; } = new();

    /// <summary>The card-reader tip rule.</summary>
    public ReaderTipSettings ReaderTip { get; init; } = new(TerminalTippingMode.Auto, CustomAmount: false);

    /// <summary>The saved screen layout. Null ⇒ no layout; <see cref="ForDevice"/> then
    /// derives nothing.</summary>
    public PosScreenLayout? ScreenLayout { get; init; }

    /// <summary>The estate's screen flags the layout is evaluated against.</summary>
    public PosScreenFlags ScreenFlags { get; init; } = new();

    /// <summary>How the board looks (radii, shadows, tiles, wallpaper).</summary>
    public PosScreenTheme ScreenTheme { get; init; } = PosScreenTheme.Of(null);

    /// <summary>Per-key origin of <see cref="ScreenTheme"/>.</summary>
    public PosThemeSource ThemeSource { get; init; } = new(null, null, null);

    /// <summary>The active screen view and its effective flags, computed via
    /// <see cref="ForDevice"/>; default = no layout.</summary>
    public PosScreenView Screen { get; init; } = PosScreenView.None;

    /// <summary>The estate's workspace set and per-register bindings.</summary>
    public PosWorkspaceSet Workspaces { get; init; } = PosWorkspaceSet.None;

    /// <summary>The workspace this context resolved to (set by <see cref="ForWorkspace"/>).</summary>
    public PosActiveWorkspace Workspace { get; init; } = PosActiveWorkspace.None;

    /// <summary>The customer display settings per service.</summary>
    public CustomerScreenSiteSource CustomerScreen { get; init; } = CustomerScreenSiteSource.Empty;

    /// <summary>Hours a bill may sit untouched before it is flagged as stale.</summary>
    public int StaleBillHours { get; init; }

    /// <summary>The quick-menu tabs, each a list of tile keys.</summary>
    public IReadOnlyList<IReadOnlyList<string>> QuickMenuTabs { get; init; } = [];

    /// <summary>The quick-menu source item for a quick tile, keyed by tile key.</summary>
    public IReadOnlyDictionary<string, PosQuickTile> QuickTiles { get; init; } = PosQuickTiles.None;

    /// <summary>The arranged order of catalog tiles.</summary>
    public IReadOnlyList<string> TileOrder { get; init; } = Array.Empty<string>();

    /// <summary>The arranged order of a category's subcategories.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<string>> CategoryOrder { get; init; } = PosCategoryOrder.None;

    /// <summary>The catalog surface: tiles or a list. Default <see cref="PosLayout.Tiles"/>.</summary>
    public PosLayout CatalogView { get; init; } = PosLayout.Tiles;

    /// <summary>The list view's column count; inert on the tiles view.</summary>
    public int CatalogListColumns { get; init; } = 1;

    /// <summary>The comma-joined catalog look keys a saved patch carried. Empty ⇒ none.</summary>
    public string CatalogClassPatch { get; init; } = "";

    /// <summary>Touchscreen numpad auto lookup on.</summary>
    public bool TouchNumpadAuto { get; init; }

    /// <summary>The category-navigation mode. Defaults to <see cref="PosCategoryNavMode.Strip"/>.</summary>
    public PosCategoryNavMode CategoryNavMode { get; init; } = PosCategoryNavMode.Strip;

    public PosTakingGeometry Geometry { get; init; } = new();

    /// <summary>The tile-board look: size, columns and the image/price/badge toggles.</summary>
    public PosTileLook TileLook { get; init; } = new();

    /// <summary>Where <see cref="TileLook"/> came from.</summary>
    public PosValueOrigin TileLookOrigin { get; init; } = PosValueOrigin.Point;

    /// <summary>The register's own work preferences.</summary>
    public PosWorkPrefs Work { get; init; } = new();

    /// <summary>Where <see cref="CatalogView"/> came from.</summary>
    public PosValueOrigin CatalogViewOrigin { get; init; } = PosValueOrigin.Point;

    /// <summary>Where <see cref="CategoryNavMode"/> came from.</summary>
    public PosValueOrigin CategoryNavOrigin { get; init; } = PosValueOrigin.Point;

    public bool PrecheckBillCode { get; init; }

    public bool TablePickerButton { get; init; }

    /// <summary>The language the second receipt part prints in. Empty = none.</summary>
    public string ReceiptSecondLanguage { get; init; } = "";

    /// <summary>The device raw-log keep in minutes; 0 = off.</summary>
    public int DeviceLogsMinutes { get; init; }

    /// <summary>The settings layer these values came from.</summary>
    public PosSettingsSource Source { get; init; } = PosSettingsSource.Unknown;

    /// <summary>The vertical-defaults revision these settings were fitted at.</summary>
    public int DefaultsRev { get; init; } = PosVerticalDefaults.CurrentRev;

    /// <summary>Raw <c>screenLayout.firstRunState</c>.</summary>
    public string? FirstRunState { get; init; }

    /// <summary>The variant the saved <see cref="FirstRunState"/> was taken under.</summary>
    public string? FirstRunVariant { get; init; }

    /// <summary>The raw stored <c>appearance</c> JSON object text; the fit edits this object
    /// so unknown keys survive.</summary>
    public string? AppearanceJson { get; init; }

    /// <summary>The raw <c>printDocs</c> JSON.</summary>
    public string? PrintDocsJson { get; init; }

    /// <summary>The raw workspace keys of <c>printDocs</c>.</summary>
    public string? PrintDocsWorkspaceKeys { get; init; }

    /// <summary>The settings revision string.</summary>
    public string Revision { get; init; } = "";

    /// <summary>Settings fields this build does not model.</summary>
    public string Unsupported { get; init; } = "";

    /// <summary>The normalized business type (vertical) these settings answer to.</summary>
    public string? BusinessType { get; init; }

    /// <summary>The corner menu's admin entries.</summary>
    public PosMenuExtras MenuExtras { get; init; } = new();

    /// <summary>True when the layout was computed from the preset rather than saved.</summary>
    public bool LayoutComputed { get; init; }

    /// <summary>The screen preset the computed layout came from.</summary>
    public string? PresetId { get; init; }

    /// <summary>This point's service mode and which rung decided it. Null ⇒ unresolved.</summary>
    public PosServiceMode? PointServiceMode { get; init; }

    /// <summary>
    /// Which rung set PointServiceMode; every shown path sets both together.
    /// </summary>
    public PosServiceModeSource? PointServiceModeSource { get; init; }

    /// <summary>Fit the settings to a business type and resolve this point's service mode:
    /// the first-run variant first, then the location's mode, then the vertical's own
    /// default; an unknown business type falls back to table service.</summary>
    public PosViewSettings WithVertical(string? businessType, string? locationServiceMode = null)
    {
        // Settings inherited from the shared layer are always fitted against revision 1 of the
        // vertical defaults, whatever DefaultsRev holds. Other layers use their own recorded
        // revision.
        var inherited = Source == PosSettingsSource.Shared;
        var rev = inherited ? 1 : DefaultsRev;
        var spec = PosVerticalDefaults.Spec(businessType, rev);
        // With no stored appearance and the default source there is nothing to refit, so the
        // in-code defaults pass through unchanged.
        var stored = AppearanceJson is not null || Source != PosSettingsSource.Unknown;
        // An unrecognized business type or revision yields no spec. The settings are then kept as
        // they are and only the service mode is resolved.
        var subject = spec is not null && stored ? Rebuilt(spec, inherited, businessType) : this;
        var variant = FirstRunVariant;
        if (variant is not null)
        {
            // The variant is looked up at the current revision, not at the fitted one above, so a
            // first-run answer always speaks with today's defaults.
            var assigned = PosVerticalDefaults.Spec(businessType, PosVerticalDefaults.CurrentRev, variant);
            var speaks = PosVerticalDefaults.ServiceModeOf(assigned?.ServiceMode);
            // A variant whose spec names no recognized mode falls through to the location rung
            // instead of stopping here.
            if (speaks is { } variantMode)
                return subject with { PointServiceMode = variantMode, PointServiceModeSource = PosServiceModeSource.Variant };
        }

        // The location's mode outranks the vertical default but not the first-run variant.
        if (PosVerticalDefaults.ServiceModeOf(locationServiceMode) is { } speaksAtLocation)
            return subject with { PointServiceMode = speaksAtLocation, PointServiceModeSource = PosServiceModeSource.Location };

        if (PosVerticalDefaults.ServiceModeOf(spec?.ServiceMode) is { } speaksAtVertical)
            return subject with { PointServiceMode = speaksAtVertical, PointServiceModeSource = PosServiceModeSource.Vertical };
        // An unknown business type falls back to table service.
        return PosVerticalDefaults.Normalize(businessType) is null
            ? subject with { PointServiceMode = PosServiceMode.Table, PointServiceModeSource = PosServiceModeSource.Vertical }
            : subject;
    }

    /// <summary>Refit the stored appearance over the vertical's defaults and rebind the
    /// build-owned fields to the new business type.</summary>
    private PosViewSettings Rebuilt(PosVerticalSpec spec, bool inherited, string? businessType)
    {
        // The local function below reads file when it is called, after parsing, not when it is
        // declared.
        JsonObject? file = null;
        // A key counts as saved when either the stored appearance or the vertical's own appearance
        // carries it.
        bool Explicit(string key) => file?.ContainsKey(key) == true || spec.Appearance.ContainsKey(key);
        if (AppearanceJson is { } text)
        {
            // Text that is unparsable or is not a JSON object leaves file null and is merged as if
            // nothing were stored, not raised.
            try { file = JsonNode.Parse(text) as JsonObject; }
            catch (JsonException) { }
        }
        // The normalized type is set before parsing so the rebuilt settings carry it.
        var onto = this with { BusinessType = PosVerticalDefaults.Normalize(businessType) };
        var merged = PosVerticalDefaults.MergeAppearance(file, spec, inherited);
        var rebuilt = PosViewSettingsParser.FromAppearance(merged, onto);
        // The parser's flags are overwritten so that the Set flags reflect saved keys only.
        rebuilt = rebuilt with { GuestCountSet = Explicit("showGuestCount"), GuestAssignSet = Explicit("showGuestAssign") };
        // No saved layout and no first-run answer: the preset's own layout recipe applies.
        if (ScreenLayout is null && FirstRunState is null)
        {
            // A preset with no recipe leaves the layout null, so ForDevice later derives no screen
            // view.
            var recipe = PosScreenPresets.Layout(spec.ScreenPreset);
            if (recipe is not null)
                rebuilt = rebuilt with { ScreenLayout = recipe, LayoutComputed = true, PresetId = spec.ScreenPreset };
        }
        return rebuilt;
    }

    /// <summary>Apply the workspace resolved for a context over these shared settings: its
    /// layout becomes the screen layout, its appearance patch overlays the look, and its
    /// default service mode, when it has one, becomes the point's.</summary>
    public PosViewSettings ForWorkspace(PosWorkspaceContext ctx)
    {
        // With no workspace resolved, only the resolution is recorded and every shared value
        // stays.
        var active = PosWorkspaces.Resolve(Workspaces, ctx);
        var ws = active.Workspace;
        if (ws is null)
            return this with { Workspace = active };

        // The workspace layout replaces the shared one outright; nothing of the shared layout is
        // merged in.
        var sub = this with { Workspace = active, ScreenLayout = ws.Layout };
        if (ws.AppearancePatch is { } patch)
        {
            sub = sub with
            {
                ScreenTheme = ScreenTheme.With(patch),
                ThemeSource = ThemeSource.With(patch),
            };
            // Each key is applied only when the patch carries it, so absent keys keep the shared
            // value. List columns have no origin field to stamp.
            if (patch.ContainsKey("catalogView"))
                sub = sub with
                {
                    CatalogView = PosCatalogChoice.ParseCatalogView(patch["catalogView"]),
                    CatalogViewOrigin = PosValueOrigin.Workspace,
                };
            if (patch.ContainsKey("catalogListColumns"))
                sub = sub with { CatalogListColumns = PosCatalogLook.ParseListColumns(patch["catalogListColumns"]) };
            if (patch.ContainsKey("categoryNavMode"))
                sub = sub with { CategoryNavMode = PosCatalogChoice.ParseCategoryNavMode(patch["categoryNavMode"]), CategoryNavOrigin = PosValueOrigin.Workspace };
            // Any single tile key rebuilds the whole tile look from the saved appearance with the
            // patch on top. Unpatched tile keys therefore come from the saved appearance, not from
            // the current TileLook.
            if (patch.Any(kv => PosTileLook.Keys.Contains(kv.Key)))
                sub = sub with { TileLook = PosTileLook.Of(WithPatch(AppearanceJson, patch)), TileLookOrigin = PosValueOrigin.Workspace };
        }

        // The workspace's own default service mode outranks the shared one.
        var modeSpeaks = PosVerticalDefaults.ServiceModeOf(ws.ServiceModeDefault);
        // This overrides the mode and source chosen by WithVertical. With no recognized workspace
        // mode, that earlier result stands.
        if (modeSpeaks is { } wsMode)
            sub = sub with { PointServiceMode = wsMode, PointServiceModeSource = PosServiceModeSource.Workspace };
        return sub;
    }

    /// <summary>The saved appearance object with the workspace's keys patched in.</summary>
    private static JsonObject WithPatch(string? appearanceJson, JsonObject patch)
    {
        JsonObject obj;
        // A null, unparsable or non-object appearance all start from an empty object, so the patch
        // still applies.
        try { obj = (appearanceJson is null ? null : JsonNode.Parse(appearanceJson) as JsonObject) ?? new JsonObject(); }
        catch (JsonException) { obj = new JsonObject(); }
        foreach (var (key, node) in patch)
            obj[key] = node?.DeepClone();
        return obj;
    }

    /// <summary>Re-derive the block visibility for a device from the screen layout, and
    /// fold in the catalog patch of the layout part for that form factor. Without a
    /// layout, no screen view is set.</summary>
    public PosViewSettings ForDevice(PosFormFactor ff, bool functionPad = false, string? sizeClass = null)
    {
        var layout = ScreenLayout;
        if (layout is null)
            return this with { Screen = PosScreenView.None };
        var screen = PosScreenView.Of(layout, ScreenFlags, ff, functionPad, sizeClass);
        // The form-factor part's catalog patch is folded in first. The visibility fields set below
        // then win over anything it touched.
        return WithCatalogPatch(PosScreenLayouts.PartFor(layout, ff).Catalog)
            with
            {
                ShowGuestCount = screen.Shows("guestCount"),
                ShowCodeNumpad = screen.Shows("code"),
                ShowGuestAssign = screen.Shows("guestAssign"),
                GuestCountSet = !LayoutComputed || GuestCountSet,
                GuestAssignSet = !LayoutComputed || GuestAssignSet,
                ShowLineNotes = screen.Shows("lineNotes"),
                ShowOrderNote = screen.Shows("orderNote"),
                ShowOrderTypeToggle = screen.Shows("orderType"),
                Screen = screen,
            };
    }

    /// <summary>Fold a saved catalog patch (only the look keys it actually carried) over the
    /// current fields: absent keys keep their value, tile keys reach <see cref="TileLook"/>.</summary>
    public PosViewSettings WithCatalogPatch(JsonObject? patch)
    {
        // Null here means the patch had nothing usable.
        var caught = PosCatalogLook.SanitizePatch(patch);
        if (caught is null)
        {
            // Nothing usable: clear any earlier patch keys.
            if (CatalogClassPatch.Length is not 0)
                return this with { CatalogClassPatch = "" };
            return this;
        }

        // The recorded keys follow PatchKeys order, not the order in the patch.
        var look = this with { CatalogClassPatch = string.Join(",", PosCatalogLook.PatchKeys.Where(caught.ContainsKey)) };
        if (caught.ContainsKey("catalogView"))
            look = look with { CatalogView = PosCatalogChoice.ParseCatalogView(caught["catalogView"]) };
        if (caught.ContainsKey("catalogListColumns"))
            look = look with { CatalogListColumns = PosCatalogLook.ParseListColumns(caught["catalogListColumns"]) };
        // tl is built from the patch alone. Only fields whose key is present are copied, so
        // missing keys keep the current TileLook values rather than tl's defaults.
        var tl = PosTileLook.Of(caught);
        var t = look.TileLook;
        if (caught.ContainsKey("tileSize")) t = t with { Size = tl.Size };
        if (caught.ContainsKey("tileColumns")) t = t with { Columns = tl.Columns };
        if (caught.ContainsKey("showImages")) t = t with { ShowImages = tl.ShowImages };
        if (caught.ContainsKey("showPrices")) t = t with { ShowPrices = tl.ShowPrices };
        if (caught.ContainsKey("showCartBadge")) t = t with { ShowCartBadge = tl.ShowCartBadge };
        if (caught.ContainsKey("nameLines")) t = t with { NameLines = tl.NameLines };
        if (caught.ContainsKey("tileColorMode")) t = t with { ColorMode = tl.ColorMode };
        return look with { TileLook = t };
    }

    /// <summary>Hall defaults: the guest-count and guest-assign rows are shown unless a
    /// saved setting says otherwise.</summary>
    public PosViewSettings WithHallDefaults() => this with
    {
        ShowGuestCount = !GuestCountSet || ShowGuestCount,
        ShowGuestAssign = !GuestAssignSet || ShowGuestAssign,
    };

    /// <summary>
    /// Null when there is neither a layout nor any theme key set, so callers keep their own look.
    /// </summary>
    public PosScreenTheme? ActiveTheme =>
        Screen.HasLayout || ThemeSource.IsSet ? ScreenTheme : null;
}
