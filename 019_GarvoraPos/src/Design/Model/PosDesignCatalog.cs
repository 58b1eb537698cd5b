/*
 * Loads the embedded screen-elements JSON resource once and turns it into read-only catalogs of
 * sale and window zones and elements. Each list and id index is built lazily on first access from
 * the one shared parsed document. The lookup, containment and "new since rev" helpers all read
 * from these cached lists. If the resource is missing or is not valid JSON, the document is null
 * and every list comes back empty.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Design.Model;

public static class PosDesignCatalog
{
    /// <summary>
    /// The parsed root, shared by every lazy builder below; null when the resource is absent,
    /// unparsable, or its root is not an object.
    /// </summary>
    private static readonly System.Lazy<JsonObject?> Doc = new(() =>
    {
        try
        {
            using var s = typeof(PosDesignCatalog).Assembly
                .GetManifestResourceStream("Garvora.Pos.screen-elements.json");
            return s == null ? null : JsonNode.Parse(s) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    });

    private static readonly System.Lazy<System.Collections.Generic.IReadOnlyList<PosDesignZone>> SaleZonesLazy
        = new(() => ZonesOf("zones", window: false));
    private static readonly System.Lazy<System.Collections.Generic.IReadOnlyList<PosDesignZone>> WindowZonesLazy
        = new(() => ZonesOf("windowZones", window: true));
    private static readonly System.Lazy<System.Collections.Generic.IReadOnlyList<PosDesignElement>> SaleElementsLazy
        = new(() => ElementsOf("elements", window: false));
    private static readonly System.Lazy<System.Collections.Generic.IReadOnlyList<PosDesignElement>> WindowElementsLazy
        = new(() => ElementsOf("windowElements", window: true));
    /// <summary>
    /// Sale zones are concatenated before window zones and each group keeps its first entry, so an
    /// id defined in both lists resolves to the sale zone instead of throwing on a duplicate key.
    /// </summary>
    private static readonly System.Lazy<System.Collections.Generic.IReadOnlyDictionary<string, PosDesignZone>> ZoneById
        = new(() => System.Linq.Enumerable.ToDictionary(
            System.Linq.Enumerable.GroupBy(SaleZones.Concat(WindowZones), z => z.Id, System.StringComparer.Ordinal),
            g => g.Key, g => g.First(), System.StringComparer.Ordinal));
    /// <summary>
    /// Same first-wins rule as the zone index: a duplicated element id resolves to the sale
    /// element.
    /// </summary>
    private static readonly System.Lazy<System.Collections.Generic.IReadOnlyDictionary<string, PosDesignElement>> ElementById
        = new(() => System.Linq.Enumerable.ToDictionary(
            System.Linq.Enumerable.GroupBy(SaleElements.Concat(WindowElements), e => e.Id, System.StringComparer.Ordinal),
            g => g.Key, g => g.First(), System.StringComparer.Ordinal));

    public static System.Collections.Generic.IReadOnlyList<PosDesignZone> SaleZones => SaleZonesLazy.Value;
    public static System.Collections.Generic.IReadOnlyList<PosDesignZone> WindowZones => WindowZonesLazy.Value;
    public static System.Collections.Generic.IReadOnlyList<PosDesignElement> SaleElements => SaleElementsLazy.Value;
    public static System.Collections.Generic.IReadOnlyList<PosDesignElement> WindowElements => WindowElementsLazy.Value;
    /// <summary>
    /// Built anew on each access and not cached; an id present in both lists appears twice here.
    /// </summary>
    public static System.Collections.Generic.IEnumerable<PosDesignElement> Elements => SaleElements.Concat(WindowElements);
    /// <summary>
    /// Falls back to 1 when the document or its "rev" value is absent.
    /// </summary>
    public static int Rev => PosDesignJson.Int(Doc.Value?["rev"] as JsonValue) ?? 1;

    public static PosDesignZone? Zone(string id) => ZoneById.Value.GetValueOrDefault(id);
    public static PosDesignElement? Element(string id) => ElementById.Value.GetValueOrDefault(id);

    /// The element's pinned-button contract, or null when it offers none.
    public static PosElementChoice? Choice(string id) => Element(id)?.Choice;

    /// Every element id that declares a chooser contract (the settings icon list).
    public static System.Collections.Generic.IReadOnlyList<string> ChoiceElementIds
    {
        get
        {
            // Copied into a new list on every call, so callers get a snapshot in sale-then-window
            // order.
            var list = new System.Collections.Generic.List<string>();
            list.AddRange(Elements.Where(e => e.Choice != null).Select(e => e.Id));
            return list.AsReadOnly();
        }
    }

    public static PosDesignElement? SaleElement(string id)
    {
        var element = Element(id);
        // Hides window elements, so a window-only id yields null even though Element(id) finds it.
        return element != null && !element.IsWindowElement ? element : null;
    }

    public static PosDesignZone? SaleZone(string id)
    {
        var z = Zone(id);
        return z != null && !z.IsWindowZone ? z : null;
    }

    public static bool IsWindowZone(string id) => Zone(id)?.IsWindowZone == true;
    /// SALE containment only. Checkout's own shape classes are not ordinary master
    /// zones and must not spread by matching the element kind here.
    public static bool SaleAllowsZone(PosDesignElement el, string zone)
    {
        // Explicit membership in the element's own zone list wins, even for zones that do not
        // exist in the catalog.
        if (el.Zones.Contains(zone)) return true;
        var container = SaleZone(zone);
        // Otherwise the zone must accept the element's kind and must not exclude its id: a zone
        // accepting "button" admits a "button" element unless that id is in Except. Kind is never
        // null, so an unknown or window zone (null container) yields false.
        return container?.Accepts == el.Kind && container.Except?.Contains(el.Id) != true;
    }

    public static bool AllowsZone(PosDesignElement el, string zone)
    {
        if (el.Zones.Contains(zone)) return true;
        var container = Zone(zone);
        // Same rule as SaleAllowsZone, but window zones are eligible containers too.
        return container?.Accepts == el.Kind && container.Except?.Contains(el.Id) != true;
    }

    /// The colored-icon slug for a positional custom button, or null when none is
    /// defined. The ONE table every caller reads through.
    public static string? CustomButtonIcon(string kind)
    {
        var obj = Doc.Value?["customButtonIcons"] as JsonObject;
        // Null when the table is missing or has no entry for the kind.
        return obj == null ? null : PosDesignJson.Str(obj[kind]);
    }

    /// Element ids new since the given catalog rev; none when no rev is given.
    public static System.Collections.Generic.IReadOnlyList<string> NewElements(int? catalogRev)
    {
        // A null rev means there is no baseline to compare against, so nothing counts as new.
        if (catalogRev is not { } baseline) return new System.Collections.Generic.List<string>();
        // Strictly greater: with baseline 3, an element with Since 5 is listed, one with Since 3
        // is not, and elements without Since are never listed.
        return Elements.Where(e => e.Since is { } s && s > baseline).Select(e => e.Id).ToList();
    }

    private static System.Collections.Generic.IReadOnlyList<PosDesignZone> ZonesOf(string key, bool window)
    {
        // Per-id fallback traits, applied to sale zones only.
        var saleTraits = Doc.Value?["saleZoneTraits"] as JsonObject;
        var result = new System.Collections.Generic.List<PosDesignZone>();
        // A missing or non-array key yields an empty list instead of failing.
        if (Doc.Value?[key] is not JsonArray arr) return result;
        foreach (var node in arr)
        {
            if (node is not JsonObject o) continue;
            var id = PosDesignJson.Str(o["id"]);
            // Entries without a string id are skipped silently.
            if (id == null) continue;
            // Window zones ignore saleZoneTraits, so their window and render values come solely
            // from their own entry.
            var trait = window ? null : saleTraits?[id] as JsonObject;
            System.Collections.Generic.IReadOnlyDictionary<string, System.Collections.Generic.IReadOnlyList<string>>? rows = null;
            // Row entries whose value is not an array are dropped; when "rows" is absent, Rows
            // stays null rather than empty.
            if (o["rows"] is JsonObject rowsObj)
                rows = rowsObj
                    .Where(kv => kv.Value is JsonArray)
                    .ToDictionary(kv => kv.Key, kv => (System.Collections.Generic.IReadOnlyList<string>)PosDesignJson.Strings(kv.Value), System.StringComparer.Ordinal);
            // The zone's own window and render values take precedence over the trait fallback.
            // Window zones always get area "payment"; sale zones default to "menu" and order
            // defaults to "fixed".
            result.Add(new PosDesignZone(
                Id: id,
                Kind: PosDesignJson.Str(o["kind"]) ?? "",
                Order: PosDesignJson.Str(o["order"]) ?? "fixed",
                Rows: rows,
                Accepts: PosDesignJson.Str(o["accepts"]),
                Except: o["except"] is JsonArray exArr ? PosDesignJson.Strings(exArr) : null,
                Window: PosDesignJson.Str(o["window"]) ?? PosDesignJson.Str(trait?["window"]),
                Render: PosDesignJson.Str(o["render"]) ?? PosDesignJson.Str(trait?["render"]),
                Ops: o["ops"] is JsonArray opsArr ? PosDesignJson.Strings(opsArr) : null,
                MinVisible: PosDesignJson.Int(o["minVisible"]),
                List: PosDesignJson.Str(o["list"]),
                Policy: PosDesignJson.Str(o["policy"]),
                Since: PosDesignJson.Int(o["since"]),
                IsWindowZone: window,
                Area: window ? "payment" : PosDesignJson.Str(o["area"]) ?? "menu"));
        }
        return result;
    }

    private static System.Collections.Generic.IReadOnlyList<PosDesignElement> ElementsOf(string key, bool window)
    {
        var result = new System.Collections.Generic.List<PosDesignElement>();
        // As with zones, an absent or non-array key produces an empty list.
        if (Doc.Value?[key] is not JsonArray arr) return result;
        foreach (var node in arr)
        {
            if (node is not JsonObject o) continue;
            var id = PosDesignJson.Str(o["id"]);
            var defaultZone = PosDesignJson.Str(o["defaultZone"]);
            // Both id and defaultZone are required, and entries lacking either are skipped. A
            // missing zones array becomes empty, so containment then depends only on zone Accepts
            // rules.
            if (id == null || defaultZone == null) continue;
            result.Add(new PosDesignElement(
                Id: id,
                Kind: PosDesignJson.Str(o["kind"]) ?? "",
                Zones: o["zones"] is JsonArray zArr ? PosDesignJson.Strings(zArr) : [],
                DefaultZone: defaultZone,
                Row: PosDesignJson.Str(o["row"]),
                Flag: PosDesignJson.Str(o["flag"]),
                FlagOn: PosDesignJson.Str(o["flagOn"]),
                FlagOff: PosDesignJson.Str(o["flagOff"]),
                Pin: PosDesignJson.Str(o["pin"]),
                Required: PosDesignJson.IsTrue(o["required"]),
                Requires: PosDesignJson.Str(o["requires"]),
                Optional: PosDesignJson.IsTrue(o["optional"]),
                Money: PosDesignJson.IsTrue(o["money"]),
                Window: PosDesignJson.Str(o["window"]),
                Since: PosDesignJson.Int(o["since"]),
                IsWindowElement: window,
                Choice: PosElementChoice.Parse(o["choice"])));
        }
        return result;
    }
}
