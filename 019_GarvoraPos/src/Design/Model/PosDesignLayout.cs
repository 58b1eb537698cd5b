/*
 * Cleans untrusted layout JSON into bounded objects and resolves a layout part into concrete zone
 * listings. A layout has a base part and optional parts per form factor. SanitizeLayout runs
 * SanitizePart on each part, and SanitizePart runs the pad, rowOrder, catalog and sizes cleaners.
 * Each cleaner builds a new object holding only valid ids, clamped numbers and known keys, and
 * returns null when nothing usable is left. The editing helpers clone a part before changing it,
 * except SetZone, which writes in place. Resolve places sale elements, and window elements when
 * asked, into zones or hidden; DerivePart and AppearanceFromLayout convert between appearance
 * flags and parts, and AppearanceFromLayout calls Resolve to learn what a part shows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Pos.Catalog;

namespace Garvora.Pos.Design.Model;

// A part is { zones, hidden, pad?, rowOrder?, catalog?, sizes? }: zones maps
// zone id → ordered element ids, hidden lists elements outside every zone.
public static class PosDesignLayout
{
    /// <summary>
    /// Zone id that Resolve fills after every other zone and caps by pad capacity; UsesV2 also
    /// checks it.
    /// </summary>
    public const string FunctionPad = "functionPad";

    /// <summary>
    /// The only keys SanitizeLayout reads under "forms"; any other form key is dropped.
    /// </summary>
    public static readonly string[] FormFactors = { "phone", "touch", "desktop" };
    /// <summary>
    /// MaxIds caps each list built by Ids; MaxZones caps the zones kept per part and the entries
    /// kept in rowOrder.
    /// </summary>
    const int MaxIds = 200;
    const int MaxZones = 32;

    /// <summary>
    /// Returns a new object on each call, so callers may change it freely; its values match
    /// SanitizePad's fallbacks, giving Resolve a capacity of 3 × 2 = 6.
    /// </summary>
    public static JsonObject DefaultPad() =>
        new() { ["slot"] = "aboveTicketDock", ["cols"] = 3, ["rows"] = 2, ["buttonSize"] = "lg" };

    // Valid, distinct ids in order, capped at MaxIds.
    static List<string> Ids(JsonNode? raw)
    {
        // A non-array input yields an empty list; duplicates are skipped with a linear Contains,
        // so ["a","a","b"] becomes [a, b].
        var list = new List<string>();
        if (raw is not JsonArray arr) return list;
        foreach (var node in arr)
        {
            var id = PosDesignJson.Str(node);
            if (id is not null && PosDesignJson.IsId(id) && !list.Contains(id)) list.Add(id);
            // The cap is checked after each add, so the loop ends as soon as the 200th distinct id
            // is stored.
            if (list.Count >= MaxIds) break;
        }
        return list;
    }

    static int ClampInt(JsonNode? value, int min, int max, int fallback)
    {
        // Missing, non-numeric, NaN or infinite values give the fallback; otherwise the value is
        // rounded half up and clamped before the int cast. For cols, 6.7 gives floor(7.2)=7 and
        // then 6, 2.5 gives 3, and -4 gives 2.
        if (PosDesignJson.Number(value) is not double n || !double.IsFinite(n)) return fallback;
        return (int)Math.Min(max, Math.Max(min, Math.Floor(n + 0.5)));
    }

    /// <summary>
    /// Returns null unless the input is an object; every field missing or invalid in it gets its
    /// default value.
    /// </summary>
    public static JsonObject? SanitizePad(JsonNode? raw)
    {
        if (raw is not JsonObject o) return null;
        // A slot that fails IsId falls back to the default slot instead of dropping the pad.
        string slot = PosDesignJson.Str(o["slot"]) is { } s && PosDesignJson.IsId(s) ? s : "aboveTicketDock";
        // Only "md" and "lg" survive; any other size, including a missing one, becomes "lg".
        string size = PosDesignJson.Str(o["buttonSize"]) is "md" or "lg" ? PosDesignJson.Str(o["buttonSize"])! : "lg";
        var pad = new JsonObject
        {
            ["slot"] = slot,
            ["cols"] = ClampInt(o["cols"], 2, 6, 3),
            ["rows"] = ClampInt(o["rows"], 1, 3, 2),
            ["buttonSize"] = size,
        };
        // The keys map is attached only when at least one button look survives cleaning.
        var keys = SanitizePadKeys(o["keys"]);
        if (keys is not null) pad["keys"] = keys;
        return pad;
    }

    /// <summary>
    /// PadKeysMax caps entries in pad.keys; PinnedMax caps the pins that AppearanceFromLayout
    /// writes.
    /// </summary>
    const int PadKeysMax = 18;
    const int PinnedMax = 3;

    // Per-button appearance on the custom pad: { label?, icon? }, unknown keys dropped.
    public static JsonObject? SanitizePadKeyLook(JsonNode? raw)
    {
        // Returns null when neither a valid label nor a valid icon remains, so SanitizePadKeys
        // drops that key entirely.
        if (raw is not JsonObject o) return null;
        var look = new JsonObject();
        if (PosDesignJson.Label(o["label"]) is { } label) look["label"] = label;
        if (PosDesignJson.Str(o["icon"]) is { } icon && PosDesignJson.IsIcon(icon)) look["icon"] = icon;
        return look.Count > 0 ? look : null;
    }

    /// <summary>
    /// Keeps only entries whose key passes IsId and whose look is non-empty; returns null if none
    /// remain.
    /// </summary>
    public static JsonObject? SanitizePadKeys(JsonNode? raw)
    {
        if (raw is not JsonObject o) return null;
        var keys = new JsonObject();
        foreach (var (key, value) in o)
        {
            // The cap counts only kept entries, so invalid entries don't use up any of the 18
            // slots.
            if (keys.Count >= PadKeysMax) break;
            if (!PosDesignJson.IsId(key)) continue;
            if (SanitizePadKeyLook(value) is { } look) keys[key] = look;
        }
        return keys.Count > 0 ? keys : null;
    }

    /// <summary>
    /// Each valid zone id maps to its cleaned id list; zones with empty lists are dropped.
    /// </summary>
    public static JsonObject? SanitizeRowOrder(JsonNode? raw)
    {
        if (raw is not JsonObject o) return null;
        var order = new JsonObject();
        foreach (var (zone, value) in o)
        {
            // Unlike SanitizePart, the count here covers only zones actually kept, and later zones
            // are skipped rather than the loop ending.
            if (!PosDesignJson.IsId(zone) || order.Count >= MaxZones) continue;
            var ids = Ids(value);
            if (ids.Count > 0) order[zone] = PosDesignJson.Array(ids);
        }
        return order.Count > 0 ? order : null;
    }

    /// <summary>
    /// Keeps per-screen-size pad overrides keyed by size classes that PosScreenSizeClass.ById
    /// recognises.
    /// </summary>
    public static JsonObject? SanitizeSizes(JsonNode? raw)
    {
        if (raw is not JsonObject o) return null;
        var payload = new JsonObject();
        foreach (var (key, value) in o)
        {
            // Entries without a "pad" object are dropped; no other field of an entry is kept.
            if (PosScreenSizeClass.ById(key) is null || value is not JsonObject entry) continue;
            if (entry["pad"] is not JsonObject pad) continue;
            var clean = new JsonObject();
            // The finite-number check runs first, so an absent value is left out instead of being
            // filled by ClampInt's fallback as SanitizePad does.
            if (PosDesignJson.Number(pad["cols"]) is double c && double.IsFinite(c))
                clean["cols"] = ClampInt(pad["cols"], 2, 6, 3);
            if (PosDesignJson.Number(pad["rows"]) is double r && double.IsFinite(r))
                clean["rows"] = ClampInt(pad["rows"], 1, 3, 2);
            if (PosDesignJson.Str(pad["buttonSize"]) is "md" or "lg")
                clean["buttonSize"] = PosDesignJson.Str(pad["buttonSize"]);
            // A size entry is stored only when at least one of cols, rows or buttonSize survived.
            if (clean.Count > 0) payload[key] = new JsonObject { ["pad"] = clean };
        }
        return payload.Count > 0 ? payload : null;
    }

    // Invalid ids drop, zones/hidden cap at MaxZones/MaxIds.
    // The Required floor is guaranteed outside sanitize, in Resolve.
    public static JsonObject? SanitizePart(JsonNode? raw)
    {
        // Returns null for a non-object; otherwise always returns zones and hidden, even when both
        // are empty.
        if (raw is not JsonObject o) return null;
        var zones = new JsonObject();
        // Where(seen.Add) keeps an id only in the first zone that lists it, in object order; the
        // same set later keeps zoned ids out of hidden.
        var seen = new HashSet<string>(StringComparer.Ordinal); // one zone per id
        if (o["zones"] is JsonObject zraw)
        {
            int zoneCount = 0;
            foreach (var (zone, value) in zraw)
            {
                // Any valid zone id counts toward MaxZones, even one whose list ends up empty.
                if (!PosDesignJson.IsId(zone) || zoneCount >= MaxZones) continue;
                zoneCount++;
                zones[zone] = PosDesignJson.Array(Ids(value).Where(seen.Add));
            }
        }
        // Ids unknown to the sale catalog stay in hidden because the null Required check is not
        // true; only catalog elements marked Required are removed.
        var hidden = Ids(o["hidden"])
            .Where(id => !seen.Contains(id) && PosDesignCatalog.SaleElement(id)?.Required != true)
            .ToList();
        var part = new JsonObject { ["zones"] = zones, ["hidden"] = PosDesignJson.Array(hidden) };
        if (SanitizePad(o["pad"]) is { } pad) part["pad"] = pad;
        if (SanitizeRowOrder(o["rowOrder"]) is { } rowOrder) part["rowOrder"] = rowOrder;
        if (PosCatalogLook.SanitizePatch(o["catalog"]) is { } catalog) part["catalog"] = catalog;
        if (SanitizeSizes(o["sizes"]) is { } sizes) part["sizes"] = sizes;
        return part;
    }

    public static JsonObject? SanitizeLayout(JsonNode? raw)
    {
        if (raw is not JsonObject o) return null;
        // Without a usable base part the whole layout is rejected.
        if (SanitizePart(o["base"]) is not { } basePart) return null;
        var layout = new JsonObject
        {
            ["v"] = PosDesignJson.Int(o["v"]) == 2 ? 2 : 1,
            ["base"] = basePart,
        };
        if (o["forms"] is JsonObject forms)
        {
            var cleanForms = new JsonObject();
            foreach (var f in FormFactors)
                if (SanitizePart(forms[f]) is { } part) cleanForms[f] = part;
            if (cleanForms.Count > 0) layout["forms"] = cleanForms;
        }
        if (PosDesignJson.Str(o["styleId"]) is { } styleId && PosDesignJson.IsId(styleId)) layout["styleId"] = styleId;

        if (PosDesignJson.Str(o["templateId"]) is { } templateId && PosDesignJson.IsId(templateId))
            layout["templateId"] = templateId;

        // Only when the function pad is absent everywhere does it stay v1.
        if (PosDesignJson.Int(layout["v"]) == 1
            && (UsesV2(basePart)
                || layout["forms"] is JsonObject vForms
                    && vForms.Any(kv => kv.Value is JsonObject formPart && UsesV2(formPart))))
            layout["v"] = 2;

        // The original string is kept, but only when ParseTime accepts it.
        if (PosDesignJson.Str(o["updatedAt"]) is { } updatedAt && PosDesignJson.ParseTime(updatedAt) is not null)
            layout["updatedAt"] = updatedAt;

        return layout;
    }

    /// <summary>
    /// A part needs v2 when it has any pad object or a non-empty functionPad zone.
    /// </summary>
    static bool UsesV2(JsonObject part) =>
        part["pad"] is JsonObject || (part["zones"]?[FunctionPad] as JsonArray)?.Count > 0;

    // ---- Part helpers (shared by viewer and editor) ----

    public static JsonObject PartOf(JsonObject layout, string key) =>
        key == "base" ? (JsonObject)layout["base"]! : layout["forms"]?[key] as JsonObject ?? (JsonObject)layout["base"]!;

    /// <summary>
    /// Minimal valid part with the two keys SanitizePart always emits.
    /// </summary>
    public static JsonObject EmptyPart() =>
        new() { ["zones"] = new JsonObject(), ["hidden"] = new JsonArray() };

    public static List<string> ZoneIds(JsonObject part, string zone) =>
        PosDesignJson.Strings(part["zones"]?[zone]);

    public static List<string> HiddenIds(JsonObject part) => PosDesignJson.Strings(part["hidden"]);

    // Zones as (id, ids) pairs; non-array zone values are skipped.
    public static IEnumerable<(string Id, List<string> Ids)> ZoneEntries(JsonObject part)
    {
        // A missing or non-object zones value yields no entries; otherwise entries follow the
        // object's key order.
        if (part["zones"] is not JsonObject zones) return Array.Empty<(string, List<string>)>();
        return zones.Where(kv => kv.Value is JsonArray)
            .Select(kv => (kv.Key, PosDesignJson.Strings(kv.Value)));
    }

    /// <summary>
    /// Deep copy, so the editing helpers can change the result without touching the caller's part.
    /// </summary>
    public static JsonObject Clone(JsonObject part) => (JsonObject)part.DeepClone();

    /// <summary>
    /// Writes into the given part in place, creating the zones object if it is missing or not an
    /// object.
    /// </summary>
    public static void SetZone(JsonObject part, string zone, IEnumerable<string> ids)
    {
        if (part["zones"] is not JsonObject zones) part["zones"] = zones = new JsonObject();
        zones[zone] = PosDesignJson.Array(ids);
    }

    // Remove id from every array zone (non-function-pad arrays included) and
    // from hidden.
    public static JsonObject Detach(JsonObject part, string id)
    {
        // Works on a copy; zone values that aren't arrays are left untouched and hidden is always
        // rebuilt as an array.
        var next = Clone(part);
        if (next["zones"] is JsonObject zones)
            foreach (var zone in zones.Select(kv => kv.Key).ToList())
                if (zones[zone] is JsonArray)
                    zones[zone] = PosDesignJson.Array(PosDesignJson.Strings(zones[zone]).Where(x => x != id));
        next["hidden"] = PosDesignJson.Array(HiddenIds(next).Where(x => x != id));
        return next;
    }

    public static JsonObject SetPadKeyLook(JsonObject part, string id, JsonObject? look)
    {
        var next = Clone(part);
        // A look is stored only for ids that sit in the functionPad zone; for any other id, clean
        // is null and any existing look is removed.
        var clean = ZoneIds(next, PosDesignLayout.FunctionPad).Contains(id) ? SanitizePadKeyLook(look) : null;
        // A missing or non-object keys value starts as an empty map.
        var keys = next["pad"]?["keys"] is JsonObject current ? (JsonObject)current.DeepClone() : new JsonObject();
        if (clean is not null) keys[id] = clean; else keys.Remove(id);
        bool any = keys.Count > 0;
        if (next["pad"] is not JsonObject pad)
        {
            // With no pad and no keys left, the copy is returned unchanged, so clearing a look
            // never creates a pad.
            if (!any) return next;
            // A pad is created from the defaults only when it is needed to hold keys.
            next["pad"] = pad = DefaultPad();
        }
        if (any) pad["keys"] = keys; else pad.Remove("keys");
        return next;
    }

    public static JsonObject SetScreenPad(JsonObject part, JsonObject patch)
    {
        var next = Clone(part);
        // The patch is merged over the existing pad, or over the defaults, and the result goes
        // back through SanitizePad, so a patch like {cols: 9} is stored as 6.
        var pad = part["pad"] is JsonObject p ? (JsonObject)p.DeepClone() : DefaultPad();
        // Each value is deep-cloned because a System.Text.Json node can belong to only one parent.
        foreach (var (key, value) in patch) pad[key] = value?.DeepClone();
        next["pad"] = SanitizePad(pad);
        // Per-size overrides are dropped whenever the screen pad is set, so the new pad values
        // apply at every size.
        next.Remove("sizes");
        return next;
    }

    public static JsonObject SetCatalogPatch(JsonObject part, JsonObject? catalog)
    {
        var next = Clone(part);
        // A null catalog, or one that cleans to nothing, removes the key.
        if (PosCatalogLook.SanitizePatch(catalog) is { } clean) next["catalog"] = clean; else next.Remove("catalog");
        return next;
    }

    // Whether an element is switched on by the appearance flags; unset flags
    // fall back to the screen defaults when defaults is true.
    public static Func<PosDesignElement, bool> FlagOn(JsonObject? appearance, bool defaults) => el =>
    {
        // Optional elements are always off here, and elements without a flag are always on.
        if (el.Optional) return false;
        if (el.Flag is not { } key) return true;
        var node = appearance?[key];
        if (el.FlagOn is not null)
            return (PosDesignJson.Str(node) ?? (defaults && key == "favoriteDock" ? "off" : null)) == el.FlagOn;
        // Explicit JSON booleans win; anything else falls back to PosScreenFlags.Defaults when
        // defaults is true, and to false otherwise.
        if (node is JsonValue value && value.GetValueKind() is JsonValueKind.True or JsonValueKind.False)
            return value.GetValueKind() == JsonValueKind.True;
        return defaults && PosScreenFlags.Defaults.GetValueOrDefault(key);
    };

    // Part → zone listing: every sale element ends up in exactly one zone or in
    // hidden; the function pad is filled last and overflow returns to the
    // element's default zone.
    public static PosDesignResolved Resolve(
        JsonObject part,
        Func<PosDesignElement, bool> flagOn,
        PosPadMode mode,
        ISet<string>? padFit = null,
        bool windows = true)
    {
        // Only known sale zones are keys, so an id whose target is not a key stays unplaced in the
        // zone loop and is tried again in its default zone below.
        var zones = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var zone in PosDesignCatalog.SaleZones) zones[zone.Id] = new List<string>();
        var byId = new Dictionary<string, string>(StringComparer.Ordinal);
        var hidden = new List<string>();
        var hiddenSet = new HashSet<string>(StringComparer.Ordinal);
        void Hide(string id)
        {
            if (hiddenSet.Add(id)) hidden.Add(id);
        }

        var rawPad = part["pad"] as JsonObject;
        // Pad mode uses cols × rows from the raw pad, defaulting to 3 × 2 = 6; Keep has no limit;
        // any other mode gives 0, which sends every functionPad entry to its default zone.
        int padCapacity = mode switch
        {
            PosPadMode.Pad => (PosDesignJson.Int(rawPad?["cols"]) ?? 3) * (PosDesignJson.Int(rawPad?["rows"]) ?? 2),
            PosPadMode.Keep => int.MaxValue,
            _ => 0,
        };
        // OrderBy is stable and puts functionPad last, so other zones claim their ids first and
        // the pad cannot take them.
        foreach (var (zone, ids) in ZoneEntries(part).OrderBy(e => e.Id == FunctionPad ? 1 : 0).ToList())
        {
            if (PosDesignCatalog.SaleZone(zone) is null) continue;
            foreach (var id in ids)
            {
                // Unknown ids and ids already placed are skipped, so the first placement wins.
                if (PosDesignCatalog.SaleElement(id) is not { } el || byId.ContainsKey(id)) continue;
                string target = PosDesignCatalog.SaleAllowsZone(el, zone) ? zone : el.DefaultZone;
                // In Pad mode with padFit given, membership in padFit decides; otherwise the count
                // does. For a 3 × 2 pad listing eight ids, the first six stay and the last two go
                // to their default zones.
                if (target == FunctionPad
                    && (padFit is not null && mode == PosPadMode.Pad
                        ? !padFit.Contains(id)
                        : zones[FunctionPad].Count >= padCapacity))
                    target = el.DefaultZone;
                if (zones.TryGetValue(target, out var list))
                {
                    list.Add(id);
                    byId[id] = target;
                }
            }
        }
        // The part's hidden list is applied only to sale elements not marked Required that were
        // not placed in a zone.
        foreach (var id in HiddenIds(part))
            if (PosDesignCatalog.SaleElement(id) is { Required: false } && !byId.ContainsKey(id)) Hide(id);
        // Remaining elements go to hidden when they aren't Required and their flag is off;
        // Required elements are always sent to their default zone.
        foreach (var el in PosDesignCatalog.SaleElements)
        {
            if (byId.ContainsKey(el.Id) || hiddenSet.Contains(el.Id)) continue;
            if (!el.Required && !flagOn(el)) Hide(el.Id);
            else if (zones.TryGetValue(el.DefaultZone, out var list))
            {
                list.Add(el.Id);
                byId[el.Id] = el.DefaultZone;
            }
        }
        // An element whose prerequisite is hidden goes hidden too.
        foreach (var el in PosDesignCatalog.SaleElements)
        {
            // This is a single pass in catalog order, so a chain of prerequisites fully cascades
            // only when each prerequisite comes before the elements that depend on it.
            if (el.Requires is { } requires && hiddenSet.Contains(requires) && byId.TryGetValue(el.Id, out var zone))
            {
                zones[zone].Remove(el.Id);
                byId.Remove(el.Id);
                Hide(el.Id);
            }
        }
        // A pad is returned only in Pad mode with a non-empty functionPad zone; it is cloned so
        // the caller cannot change the part through it.
        var pad = mode == PosPadMode.Pad && zones[FunctionPad].Count > 0
            ? rawPad is not null ? (JsonObject)rawPad.DeepClone() : DefaultPad()
            : null;
        if (windows)
        {
            // Window zones exist in the result only when windows is true; AppearanceFromLayout
            // passes false.
            foreach (var zone in PosDesignCatalog.WindowZones) zones[zone.Id] = new List<string>();
            var hiddenIds = HiddenIds(part);
            foreach (var zone in PosDesignCatalog.WindowZones)
            {
                foreach (var id in ZoneIds(part, zone.Id))
                {
                    // Only window elements are placed here, and the byId check keeps an id from
                    // landing in two zones.
                    if (PosDesignCatalog.Element(id) is not { IsWindowElement: true } el || byId.ContainsKey(id)) continue;
                    string target = PosDesignCatalog.AllowsZone(el, zone.Id) ? zone.Id : el.DefaultZone;
                    if (zones.TryGetValue(target, out var list))
                    {
                        list.Add(id);
                        byId[id] = target;
                    }
                }
            }
            foreach (var el in PosDesignCatalog.WindowElements)
            {
                if (byId.ContainsKey(el.Id)) continue;
                // Window elements are hidden only through the part's hidden list; appearance flags
                // are never consulted for them.
                if (!el.Required && hiddenIds.Contains(el.Id)) Hide(el.Id);
                else if (zones.TryGetValue(el.DefaultZone, out var list))
                {
                    list.Add(el.Id);
                    byId[el.Id] = el.DefaultZone;
                }
            }
        }
        return new PosDesignResolved(zones, byId, hidden, pad);
    }

    /// <summary>
    /// The key order in which AppearanceFromLayout writes patch values; SanitizedHas also treats
    /// every key listed here, except the two special ones, as already present.
    /// </summary>
    static readonly string[] SanitizedOrder =
    {
        "showCategoryStrip", "showSearch", "showScanButton", "showKeypadButton",
        "showHardwareButton", "showArrangeButton", "showOpenOrders", "showServiceModeToggle",
        "showTablePicker", "showOrderTypeToggle", "showShiftChip", "showShiftTasks",
        "showTips", "showDiscounts", "showOrderNote", "showClock", "showHallPanel",
        "showQuickMenu", "showCodeNumpad", "showRepeatButton", "showGuestCount",
        "showGuestAssign", "showLineNotes", "markSentLines", "showQuickCash", "upsellHints",
        "showTableTimer", "showCustomerContext", "showCreditAvailable", "showBirthdayOffer",
        "showScheduleChip", "showReceiptContact", "showTenderShortcuts", "showForeignCash",
        "showDonationRoundUp", "fastCheckout", "pinnedActions", "favoriteDock",
    };

    /// <summary>
    /// Pin names that PinnedActions accepts; all others are dropped.
    /// </summary>
    static readonly string[] PinnedKnown = { "scan", "code", "repeat", "discount", "splitBill", "openOrders", "orderType" };

    /// <summary>
    /// An element's area is the area of its default zone.
    /// </summary>
    internal static string Area(PosDesignElement el) => AreaOf(el.DefaultZone);

    // Appearance flags → part: menu-bar elements (pins first) fold after 3
    // unless the toolbar is expanded; everything else lands in its default zone.
    public static JsonObject DerivePart(JsonObject? appearance, bool defaults = true)
    {
        // Parts derived from appearance flags always use the screen defaults for unset flags,
        // unless defaults is false.
        var flagOn = FlagOn(appearance, defaults);
        var zones = new JsonObject();
        var hidden = new List<string>();
        void Push(string zone, string id)
        {
            if (zones[zone] is not JsonArray arr) zones[zone] = arr = new JsonArray();
            arr.Add(id);
        }

        var pinned = PosDesignJson.Strings(appearance?["pinnedActions"]);
        var renderable = PosDesignCatalog.SaleElements
            .Where(el =>
            {
                // Ticket-area elements are also kept when their pin is listed in pinnedActions;
                // Required elements are always kept but never listed as hidden.
                bool keep = flagOn(el) || (Area(el) == "ticket" && el.Pin is { } pin && pinned.Contains(pin));
                if (!keep && !el.Required) hidden.Add(el.Id);
                return keep || el.Required;
            })
            .ToList();

        var pinnedMenuBar = new List<string>();
        // Pinned menu-area elements that allow menuBar come first, in pin order; after them come
        // the remaining elements whose default zone is menuBar, in catalog order.
        foreach (var pin in pinned)
        {
            var el = renderable.FirstOrDefault(e => e.Pin == pin && Area(e) == "menu"
                && e.Zones.Contains("menuBar"));
            if (el is not null && !pinnedMenuBar.Contains(el.Id)) pinnedMenuBar.Add(el.Id);
        }
        foreach (var el in renderable)
            if (el.DefaultZone == "menuBar" && !pinnedMenuBar.Contains(el.Id)) pinnedMenuBar.Add(el.Id);

        // Example: two pins plus four default menu-bar elements give six candidates; unless the
        // mode is expanded, the first three fill the bar.
        var menuBarIds = PosDesignJson.Str(appearance?["toolbarMode"]) == "expanded"
            ? pinnedMenuBar
            : pinnedMenuBar.Take(3).ToList();
        foreach (var id in menuBarIds) Push("menuBar", id);
        foreach (var el in renderable)
        {
            if (menuBarIds.Contains(el.Id)) continue;
            // Menu-bar elements past the fold move to the overflow strip.
            string zone = el.DefaultZone == "menuBar" ? "menuMore" : el.DefaultZone;
            Push(zone, el.Id);
        }

        return new JsonObject { ["zones"] = zones, ["hidden"] = PosDesignJson.Array(hidden) };
    }

    // Part → appearance patch: only flags whose value differs from what the
    // layout shows are written, plus the menu-bar pins.
    public static JsonObject AppearanceFromLayout(JsonObject? appearance, JsonObject basePart)
    {
        // Resolve reads the flags of the caller's original appearance.
        bool Sflag(PosDesignElement el) => FlagOn(appearance, true)(el);
        // Fold mode gives the pad zero capacity, and windows are skipped, so only sale elements
        // are resolved.
        var render = Resolve(basePart, Sflag, PosPadMode.Fold, windows: false);
        // Holds the ids that Resolve reported as hidden.
        var rendered = new HashSet<string>(render.Hidden, StringComparer.Ordinal);
        var values = new Dictionary<string, JsonNode?>(StringComparer.Ordinal);
        var appended = new List<string>();
        var next = appearance is null ? new JsonObject() : (JsonObject)appearance.DeepClone();
        foreach (var el in PosDesignCatalog.SaleElements)
        {
            if (el.Flag is not { } key) continue;
            // Elements whose prerequisite is hidden are skipped, since Resolve forces them hidden
            // whatever their flag says.
            if (el.Requires is { } requires && rendered.Contains(requires)) continue;
            bool shown = !rendered.Contains(el.Id);
            // The check is made against next, which is updated as the loop runs, so a later
            // element sharing a flag key sees the value already written.
            if (FlagOn(next, true)(el) == shown) continue;
            // String flags store FlagOn or FlagOff; boolean flags store whether the element is
            // shown.
            var on = el.FlagOn is not null ? (JsonNode?)(shown ? el.FlagOn : el.FlagOff) : (JsonNode?)shown;
            next[key] = on;
            // Keys new to the appearance are recorded once, in the order they are first written.
            if (!SanitizedHas(appearance, key) && !values.ContainsKey(key)) appended.Add(key);
            values[key] = on;
        }
        var curPins = PinnedActions(appearance?["pinnedActions"]);
        // Pins that no sale element carries are kept as they are; pins of sale elements are
        // rebuilt from the resolved menu bar, up to three in total. For example, current [x] and
        // menu-bar pins scan, code and repeat give [x, scan, code].
        var curSane = curPins.Where(p => !PosDesignCatalog.SaleElements.Any(e => e.Pin == p)).ToList();
        foreach (var id in render.Zones["menuBar"])
        {
            var pin = PosDesignCatalog.SaleElement(id)?.Pin;
            if (pin is not null && !curSane.Contains(pin) && curSane.Count < PosDesignLayout.PinnedMax)
                curSane.Add(pin);
        }
        // pinnedActions is written only when the rebuilt list differs from the current cleaned
        // pins.
        if (!curSane.SequenceEqual(curPins))
        {
            values["pinnedActions"] = PosDesignJson.Array(curSane);
            if (!SanitizedHas(appearance, "pinnedActions")) appended.Add("pinnedActions");
        }
        // Only changed keys are returned, not the full appearance, and listed keys come first in
        // SanitizedOrder order.
        var ordered = new JsonObject();
        foreach (var k in SanitizedOrder)
        {
            if (!values.ContainsKey(k) || appended.Contains(k)) continue;
            ordered[k] = values[k]?.DeepClone();
        }
        // Keys outside the sanitize list follow; keys new to the appearance
        // come last, in element order.
        foreach (var (k, _) in values)
            if (!SanitizedOrder.Contains(k) && !appended.Contains(k)) ordered[k] = values[k]?.DeepClone();
        foreach (var k in appended) ordered[k] = values[k]?.DeepClone();
        return ordered;
    }

    /// <summary>
    /// pinnedActions and favoriteDock count as present only when the appearance holds a valid value
    /// for them.
    /// </summary>
    static bool SanitizedHas(JsonObject? appearance, string key) => key switch
    {
        "pinnedActions" => appearance?["pinnedActions"] is JsonArray,
        "favoriteDock" => PosDesignJson.Str(appearance?["favoriteDock"]) is "off" or "on",
        _ => SanitizedOrder.Contains(key),
    };

    /// <summary>
    /// Keeps known, distinct pins and stops after three, the same limit as PinnedMax.
    /// </summary>
    static List<string> PinnedActions(JsonNode? raw)
    {
        var list = new List<string>();
        if (raw is not JsonArray arr) return list;
        foreach (var node in arr)
        {
            var pin = PosDesignJson.Str(node);
            if (pin is not null && PinnedKnown.Contains(pin) && !list.Contains(pin)) list.Add(pin);
            if (list.Count >= 3) break;
        }
        return list;
    }

    // Zone → surface area.
    public static string AreaOf(string zone) => PosDesignCatalog.SaleZone(zone)?.Area ?? "menu";
}
