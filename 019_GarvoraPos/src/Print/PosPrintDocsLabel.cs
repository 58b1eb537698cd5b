/*
 * Works out the label-print settings for one document kind and plans how that label is printed
 * while offline. Resolve merges catalog defaults, legacy inventory, kitchen-station and shelf-life
 * settings, and the stored point, workspace, device and one-time levels into one result with
 * "label", "effective" and "provenance". Target turns that result, the bridge flag and the known
 * devices into a route, Count splits order lines into copy jobs under the batch cap, and Job
 * builds a label job whose raster must match the label size at the target dpi. RenderInput, Render
 * and Raster produce those raster bits; WithRasterData, ImageOf and Encode move them into jobs and
 * driver output; Patch edits the stored level tree.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Garvora.Print;
using Garvora.Print.Driver;
using Garvora.Print.Label;
using Garvora.Print.Render;

namespace Garvora.Pos.Print;

/// <summary>
/// label-print/SPEC.md §10: устройство = схема из каталога + уровни опциями. Окончательно
/// резолвит REST; тут — те же правила, которыми ткань кладётся без сети (§12.3), и книжка
/// оффлайн-окна. C# источника — OrdersClient (resolveLabel…labelCountFor), JS-двойника —
/// pos/app.js (resolvePrintDocLabel и т.д.), математику — их тестам.
/// </summary>
public static partial class PosPrintDocsLabel
{
    /// <summary>
    /// A device id is 1 to 120 characters from letters, digits, underscore, dot, colon and hyphen;
    /// \z anchors the real end of the string, so an id with a trailing newline fails.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9_.:-]{1,120}\z")]
    private static partial Regex DeviceRx();

    /// <summary>
    /// The catalog is read again on every access, so each lookup sees the current catalog. A
    /// missing or non-object "label" section becomes an empty object, so the lookups below give
    /// null instead of throwing.
    /// </summary>
    private static JsonObject CatalogLabel =>
        PosPrintDocCatalog.Current.Root["label"] as JsonObject ?? new JsonObject();

    /// <summary>
    /// When "limits" is absent, every limit below falls back to the default written next to its
    /// use.
    /// </summary>
    private static JsonObject Lim =>
        CatalogLabel["limits"] as JsonObject ?? new JsonObject();

    /// <summary>Каталожный диапазон (min,max) свойства.</summary>
    private static (double Min, double Max) Range(JsonObject? o) => (
        PosPrintDocs.NumOf(o?["min"]) ?? 0,
        PosPrintDocs.NumOf(o?["max"]) ?? double.MaxValue);

    /// <summary>
    /// A value that is not an array gives an empty list, and elements for which StrOf returns null
    /// are dropped.
    /// </summary>
    private static IReadOnlyList<string> Strs(JsonNode? e) =>
        [.. (e as JsonArray ?? []).Select(PosPrintDocs.StrOf).OfType<string>()];

    /// <summary>
    /// NaN and infinities are turned into null, so they never reach Clamp, rounding or the int
    /// casts.
    /// </summary>
    private static double? Num(JsonNode? n)
    {
        var v = PosPrintDocs.NumOf(n);
        return v is { } d && double.IsFinite(d) ? d : null;
    }

    /// <summary>1 знак после запятой — окружение §18: 58 − 2 полоски на полосе оставляет 55 — встык.</summary>
    private static double R1(double v) => PosPrintDocs.JsRound(v * 10.0) / 10.0;

    /// <summary>
    /// The minimum is applied first and then the maximum, so the maximum wins if a catalog range
    /// has Min above Max. Example: 70 with range (20, 60) gives 60.
    /// </summary>
    private static double Clamp(double v, (double Min, double Max) r) =>
        Math.Min(r.Max, Math.Max(r.Min, v));

    /// <summary>Вид печати в документе каталога («delivery.label»…) либо null, если вида нет в каталоге.</summary>
    public static JsonObject? Doc(string kind) =>
        (CatalogLabel["docs"] as JsonArray ?? []).OfType<JsonObject>()
            .FirstOrDefault(d => PosPrintDocs.StrOf(d["kind"]) == kind);

    /// <summary>
    /// §14.3 схемы 1: морг раскладки к допустимым значениям — отбрасываемые свойства дают
    /// «совсем не задано», не дефолт; мусор внутри активного свойства НЕ выливается в дефолт
    /// оболочки (тот — только для ОТСУТСТВУЮЩЕГО свойства).
    /// </summary>
    public static JsonObject SanitizeLabelField(JsonNode? raw, JsonObject def)
    {
        // A raw value that is not an object gives an empty object, which means "nothing set at
        // this level".
        var o = new JsonObject();
        if (raw is not JsonObject r) return o;
        var lim = Lim;
        var caps = Strs(def["labelCaps"]);
        // A property survives only if the catalog doc lists it in labelCaps and the raw object has
        // the key. Otherwise it is left out entirely rather than given a default.
        bool Cap(string f) => caps.Contains(f) && r.ContainsKey(f);
        // Example: a width of 120 with a limit range of 20..100 becomes 100.0, and 57.96 inside
        // the range becomes 58.0 after R1.
        if (Cap("width") && Num(r["width"]) is { } width) o["width"] = R1(Clamp(width, Range(lim["width"] as JsonObject)));
        if (Cap("height") && Num(r["height"]) is { } height) o["height"] = R1(Clamp(height, Range(lim["height"] as JsonObject)));
        if (Cap("gap") && Num(r["gap"]) is { } gap) o["gap"] = R1(Clamp(gap, Range(lim["gap"] as JsonObject)));
        if (Cap("orientation") && PosPrintDocs.StrOf(r["orientation"]) is "portrait" or "landscape") o["orientation"] = PosPrintDocs.StrOf(r["orientation"]);
        if (Cap("dpi"))
        {
            // Only the string "auto" or the numbers 203 and 300 are kept; any other dpi drops the
            // key.
            if (PosPrintDocs.StrOf(r["dpi"]) == "auto") o["dpi"] = "auto";
            else if (PosPrintDocs.NumOf(r["dpi"]) is 203 or 300) o["dpi"] = (int)PosPrintDocs.NumOf(r["dpi"])!.Value;
        }
        // The language must be one of the catalog's enums.language entries.
        if (Cap("language") && PosPrintDocs.StrOf(r["language"]) is { } lang
            && Strs((CatalogLabel["enums"] as JsonObject)?["language"]).Contains(lang)) o["language"] = lang;
        if (Cap("fields") && r["fields"] is JsonObject rf)
        {
            var allowed = Strs((def["content"] as JsonObject)?["allowed"]);
            // Flags are kept only if the key is in content.allowed and the value reads as a
            // boolean. The number of kept flags is capped by limits.fields, which defaults to 32.
            var fields = (int)(Num(lim["fields"]) ?? 32);
            var cleaned = new JsonObject();
            foreach (var (f, v) in rf)
                if (allowed.Contains(f) && PosPrintDocs.BoolOf(v) is { } b && cleaned.Count < fields) cleaned[f] = b;
            // When no flag survives, "fields" is left out, so this level does not override fields
            // at all.
            if (cleaned.Count > 0) o["fields"] = cleaned;
        }
        // A code needs both a catalog code definition and a kind listed in its "allowed" array.
        if (Cap("code") && r["code"] is JsonObject rc && def["code"] is JsonObject dc
            && PosPrintDocs.StrOf(rc["kind"]) is { } kind && Strs(dc["allowed"]).Contains(kind))
        {
            // Kind "none" is stored without a value.
            if (kind == "none") o["code"] = new JsonObject { ["kind"] = kind };
            else if (PosPrintDocs.StrOf(rc["value"]) is { } val && Strs(dc["values"]).Contains(val))
            {
                // Any value other than "template" must be listed in the catalog's code.values and
                // is stored as given.
                if (val != "template") o["code"] = new JsonObject { ["kind"] = kind, ["value"] = val };
                else
                {
                    // A template value is trimmed and cut to limits.codeTemplate characters
                    // (default 200), so a 250-character template keeps its first 200. An empty or
                    // blank template drops the code from this level altogether.
                    var tpl = PosPrintDocs.StrOf(rc["template"]) is { } rawTpl ? PosPrintDocs.JsTrim(rawTpl) : "";
                    var cut = (int)(Num(lim["codeTemplate"]) ?? 200);
                    if (tpl.Length > cut) tpl = tpl[..cut];
                    if (tpl.Length > 0) o["code"] = new JsonObject { ["kind"] = kind, ["value"] = val, ["template"] = tpl };
                }
            }
        }
        // The text size must be a key of the catalog textSize map.
        if (Cap("textSize") && PosPrintDocs.StrOf(r["textSize"]) is { } ts
            && (CatalogLabel["textSize"] as JsonObject)?.ContainsKey(ts) == true) o["textSize"] = ts;
        if (Cap("count") && PosPrintDocs.StrOf(r["count"]) is { } count
            && Strs((def["count"] as JsonObject)?["allowed"]).Contains(count)) o["count"] = count;
        if (Cap("output") && PosPrintDocs.StrOf(r["output"]) is { } output
            && Strs(def["outputs"]).Contains(output)) o["output"] = output;
        // A sheet layout is kept only when both cols and rows are numbers. Any page other than
        // "Letter" becomes A4, cols and rows are clamped and rounded to integers, and a missing
        // margin or gutter falls back to the catalog sheet default. cutLines is true only for a
        // boolean true.
        if (Cap("sheetLayout") && r["sheetLayout"] is JsonObject rs && Num(rs["cols"]) is { } scols && Num(rs["rows"]) is { } srows)
        {
            var sheet = (lim["sheet"] as JsonObject) ?? [];
            var def2 = SheetDefault;
            o["sheetLayout"] = new JsonObject
            {
                ["page"] = PosPrintDocs.StrOf(rs["page"]) == "Letter" ? "Letter" : "A4",
                ["cols"] = (int)PosPrintDocs.JsRound(Clamp(scols, Range(sheet["cols"] as JsonObject))),
                ["rows"] = (int)PosPrintDocs.JsRound(Clamp(srows, Range(sheet["rows"] as JsonObject))),
                ["margin"] = R1(Clamp(Num(rs["margin"]) ?? def2.Margin, Range(sheet["margin"] as JsonObject))),
                ["gutter"] = R1(Clamp(Num(rs["gutter"]) ?? def2.Gutter, Range(sheet["gutter"] as JsonObject))),
                ["cutLines"] = PosPrintDocs.BoolOf(rs["cutLines"]) == true,
            };
        }
        // The item filter accepts only "all" or "modified".
        if (Cap("itemFilter") && PosPrintDocs.StrOf(r["itemFilter"]) is "all" or "modified")
            o["itemFilter"] = PosPrintDocs.StrOf(r["itemFilter"]);
        return o;
    }

    private static JsonObject? SanitizePrinter(JsonNode? raw)
    {
        // Returns null for anything it cannot use, and callers treat null as "this level does not
        // set a printer".
        if (raw is not JsonObject p) return null;
        var mode = PosPrintDocs.StrOf(p["mode"]);
        // Role and ask modes keep nothing but the mode.
        if (mode is "role" or "ask") return new JsonObject { ["mode"] = mode };
        // Device mode needs a deviceId that passes DeviceIdOf; otherwise the whole selector is
        // rejected.
        if (mode == "device" && DeviceIdOf(p["deviceId"]) is { } id)
        {
            var ot = new JsonObject { ["mode"] = "device", ["deviceId"] = id };
            // An invalid bridgeId is left out and does not reject the selector.
            if (DeviceIdOf(p["bridgeId"]) is { } b) ot["bridgeId"] = b;
            // t is the trimmed length. Blank names are left out, and longer names keep their first
            // 80 trimmed characters.
            if (PosPrintDocs.StrOf(p["name"]) is { } n && n.Trim().Length is var t and > 0) ot["name"] = t > 80 ? n.Trim()[..80] : n.Trim();
            return ot;
        }
        return null;
    }

    internal static string? DeviceIdOf(JsonNode? v)
    {
        var s = PosPrintDocs.StrOf(v);
        return s is not null && DeviceRx().IsMatch(s) ? s : null;
    }

    /// <summary>
    /// Collects the stored docs entry for this kind in override order: point, workspace, device,
    /// then one-time. Resolve applies them in this order, so later entries win. Workspace and
    /// device levels are looked up only when the context gives a non-empty id, and a one-time doc
    /// is used directly without a "docs" wrapper.
    /// </summary>
    private static List<(string Source, JsonObject? Doc)> LevelDocs(JsonObject file, Context ctx, string kind)
    {
        var levels = file["printDocs"] as JsonObject ?? [];
        var list = new List<(string, JsonObject?)>();
        JsonObject? Get(JsonNode? o) => (((o as JsonObject)?["docs"]) as JsonObject)?[kind] as JsonObject;
        if (Get(levels) is { } p) list.Add(("point", p));
        if (!string.IsNullOrEmpty(ctx.WorkspaceId) && levels["byWorkspace"] is JsonObject byws)
            if (Get(byws[ctx.WorkspaceId]) is { } w) list.Add(("workspace", w));
        if (!string.IsNullOrEmpty(ctx.DeviceId) && levels["byDevice"] is JsonObject bydev)
            if (Get(bydev[ctx.DeviceId]) is { } d) list.Add(("device", d));
        if (ctx.OneTime is { } one) list.Add(("oneTime", one));
        return list;
    }

    /// <summary>
    /// Picks the catalog text-size name whose scale is closest to the legacy font scale. Because
    /// the comparison is strict, a tie keeps the earlier name. If "normal" is missing, 1.0 is used
    /// as its scale. Example: with small 0.8, normal 1 and large 1.25, a scale of 1.2 gives
    /// "large".
    /// </summary>
    private static string TextSizeOf(double scale)
    {
        var sizes = CatalogLabel["textSize"] as JsonObject ?? [];
        var best = "normal";
        foreach (var (name, v) in sizes)
            if (Num(v) is { } sv && Math.Abs(sv - scale) < Math.Abs((Num(sizes[best]) ?? 1.0) - scale)) best = name;
        return best;
    }

    /// <summary>§14.3 кусок 1 C#/JS: устройство склада — в значения прежней схемы.</summary>
    private static (JsonObject Values, JsonObject Copies) LegacyValues(JsonObject def, JsonObject file, Context ctx)
    {
        // labelValues goes through SanitizeLabelField like a stored label. copiesValue feeds the
        // enabled, copies and printer values through Apply("legacy").
        var labelValues = new JsonObject();
        var copiesValue = new JsonObject();
        var kind = PosPrintDocs.StrOf(def["kind"]);
        var allowed = Strs((def["content"] as JsonObject)?["allowed"]);
        if (ctx.Inventory is { } ls)
        {
            // Inventory settings are used only when the catalog doc declares an
            // "inventory-label-settings" legacy source.
            if ((def["legacy"] as JsonObject)?["inventory-label-settings"] is not null)
            {
                if (Num(ls["widthMm"]) is { } w) labelValues["width"] = w;
                if (Num(ls["heightMm"]) is { } h) labelValues["height"] = h;
                if (Num(ls["fontScale"]) is { } fs) labelValues["textSize"] = TextSizeOf(fs);
                // Any symbology other than qr becomes a barcode code, while qr leaves the code
                // unset.
                if (PosPrintDocs.StrOf(ls["symbology"]) is { } s && s != "qr")
                    labelValues["code"] = new JsonObject { ["kind"] = s, ["value"] = "barcode" };
                var output = PosPrintDocs.StrOf(ls["output"]);
                // Thermal maps to label output, and sheet maps to sheet output with the raw layout
                // values. SanitizeLabelField clamps these later and drops the layout if cols or
                // rows are not numbers.
                if (output == "thermal") labelValues["output"] = "label";
                if (output == "sheet")
                {
                    labelValues["output"] = "sheet";
                    var pt = ls["priceTag"] as JsonObject ?? [];
                    labelValues["sheetLayout"] = new JsonObject
                    {
                        ["page"] = ls["pageSize"]?.DeepClone(), ["cols"] = ls["cols"]?.DeepClone(), ["rows"] = ls["rows"]?.DeepClone(),
                        ["margin"] = ls["marginMm"]?.DeepClone(), ["gutter"] = ls["gutterMm"]?.DeepClone(),
                        ["cutLines"] = PosPrintDocs.BoolOf(pt["cutLines"]) == true,
                    };
                }
                if (Num(ls["copies"]) is { } c) copiesValue["copies"] = c;
                // The legacy template names one doc kind, and its field flags are copied only into
                // that kind.
                var fields = PosPrintDocs.StrOf(ls["template"]) switch { "warehouse" => "label.barcode", "price" => "label.price", "shelf" => "label.shelf", _ => null };
                if (fields == kind
                    && ls["fields"] is JsonObject rawF)
                {
                    // §14.3: прежние коробки логотипа/цены/названия в группах — в новые поля;
                    // прочие прежние флаги — в морг (прежняя материал не теряет).
                    var flds = (JsonObject)rawF.DeepClone();
                    // Barcode and QR flags are dropped because RenderInput decides barcode and QR
                    // from the code section, not from these flags.
                    flds.Remove("barcode");
                    flds.Remove("qr");
                    var pt = ls["priceTag"] as JsonObject ?? [];
                    // Price-tag extras are added only when the doc allows "promo"; storeName is
                    // true when a non-blank store name is set.
                    if (allowed.Contains("promo"))
                    {
                        flds["promo"] = PosPrintDocs.BoolOf(pt["promo"]) == true;
                        flds["unitPrice"] = PosPrintDocs.BoolOf(pt["unitPrice"]) == true;
                        flds["storeName"] = PosPrintDocs.StrOf(pt["storeName"]) is { } sn && sn.Trim().Length > 0;
                    }
                    // SanitizeLabelField later removes any copied flag that is not in
                    // content.allowed or is not a boolean.
                    labelValues["fields"] = flds;
                }
            }
        }
        if (kind == "label.item")
        {
            // label.item takes enabled and printer from the point-level delivery.label doc, and
            // the kitchen-station settings below override them.
            var dl = ((file["printDocs"] as JsonObject)?["docs"] as JsonObject)?["delivery.label"] as JsonObject;
            if (dl is not null && PosPrintDocs.BoolOf(dl["enabled"]) is { } en) copiesValue["enabled"] = en;
            // The printer is copied raw once it passes the check, and Apply sanitizes it again.
            if (dl is not null && SanitizePrinter(dl["printer"]) is not null) copiesValue["printer"] = dl["printer"]!.DeepClone();
            if (ctx.KdsStation is { } stn)
            {
                // The station's label device forces device mode. Apply's SanitizePrinter drops it
                // if the id fails DeviceIdOf.
                if (PosPrintDocs.StrOf(stn["labelDeviceId"]) is { Length: > 0 } lid)
                    copiesValue["printer"] = new JsonObject { ["mode"] = "device", ["deviceId"] = lid };
                if (PosPrintDocs.StrOf(stn["itemLabelsMode"]) == "modified") labelValues["itemFilter"] = "modified";
                // A station logo setting replaces the fields with only the logo flag.
                if (PosPrintDocs.BoolOf(stn["labelLogo"]) == true) labelValues["fields"] = new JsonObject { ["logo"] = true };
            }
        }
        // For lots, route "none" disables printing, "label" selects label output, and "receipt"
        // selects tape. A qr flag chooses either a lot-URL QR code or no code.
        if (kind == "label.lot" && ctx.ShelfLife is { } sl)
        {
            var route = PosPrintDocs.StrOf(sl["route"]);
            if (route == "none") copiesValue["enabled"] = false;
            if (route == "label") labelValues["output"] = "label";
            if (route == "receipt") labelValues["output"] = "tape";
            if (Num(sl["copies"]) is { } c) copiesValue["copies"] = c;
            if (PosPrintDocs.BoolOf(sl["qr"]) is { } q) labelValues["code"] = q ? new JsonObject { ["kind"] = "qr", ["value"] = "lotUrl" } : new JsonObject { ["kind"] = "none" };
        }
        // Copies stay unsanitized here; Apply rounds and clamps them.
        return (SanitizeLabelField(labelValues, def), copiesValue);
    }

    // ---- resolveLabelDoc: целиком на ДНК документа, includeStatus, no-op ----
    public static JsonObject? Resolve(JsonObject file, string kind, Context? ctx = null)
    {
        // A kind missing from the catalog gives null, and callers treat that as "no such label
        // document".
        var def = Doc(kind);
        if (def is null) return null;
        ctx ??= new Context();
        // A null file is treated as empty, so only the catalog and context sources apply.
        var file0 = file ?? [];
        var levels = LevelDocs(file0, ctx, kind);
        // Ordinal sorting gives provenance a stable key order.
        var prov = new SortedDictionary<string, string>(StringComparer.Ordinal);
        var (h, cp) = LegacyValues(def, file0, ctx);
        var caps = Strs(def["caps"]);
        var autoAllowed = Strs(def["auto"]);
        var copiesRange = Range(Lim["copies"] as JsonObject);
        var enabled = true;
        var copies = 1;
        var printer = new JsonObject { ["mode"] = "role" };
        var auto = new JsonArray();
        // Each effective value starts from the catalog: enabled, 1 copy, role-based printer and an
        // empty auto list.
        foreach (var k in new[] { "enabled", "copies", "printer", "auto" }) prov[k] = "catalog";

        // A level overrides only the values it sets validly, and each override records its source
        // in provenance.
        void Apply(string src, JsonObject? l)
        {
            if (l is null) return;
            if (PosPrintDocs.BoolOf(l["enabled"]) is { } ben) { enabled = ben; prov["enabled"] = src; }
            // Copies are rounded and clamped to limits.copies; for example, 50 with a maximum of
            // 10 becomes 10.
            if (PosPrintDocs.NumOf(l["copies"]) is { } bc) { copies = (int)PosPrintDocs.JsRound(Clamp(bc, copiesRange)); prov["copies"] = src; }
            if (SanitizePrinter(l["printer"]) is { } sp) { printer = sp; prov["printer"] = src; }
            // "agent" is read after "printer", so it wins when one level sets both.
            if (SanitizePrinter(l["agent"]) is { } sa) { printer = sa; prov["printer"] = src; }
            // Auto triggers are filtered to the catalog's auto list. An empty result leaves the
            // previous list in place.
            if (l["auto"] is JsonArray bauto && Strs(bauto).Where(autoAllowed.Contains).ToArray() is { Length: > 0 } filt)
            { auto = [.. filt]; prov["auto"] = src; }
        }
        // Legacy values go first so that every stored level can override them.
        Apply("legacy", cp);
        foreach (var (src, d) in levels) Apply(src, d);
        // §12.3: нет ламинирования схемы (ткань пришла без сети) — документ «как описано»,
        // skipped: no-op печатает ровно то, что поставил признак.
        if (!levels.Any(l => l.Doc?["label"] is JsonObject))
        {
            // The catalog entries are removed from provenance, so it lists only values that some
            // source set. In this branch the legacy label values are not used, but legacy copies
            // and printer still count.
            foreach (var k in prov.Where(p => p.Value == "catalog").Select(p => p.Key).ToList()) prov.Remove(k);
            return new JsonObject
            {
                ["kind"] = kind, ["status"] = def["status"]?.DeepClone(), ["label"] = null,
                ["effective"] = Effective(), ["provenance"] = Provenance(),
            };
        }
        // Label defaults come from the catalog: size, dpi and language "auto", the default content
        // flags, the default code and count, "normal" text and the first listed output.
        var size = def["size"] as JsonObject ?? [];
        var lab = new SortedDictionary<string, JsonNode?>(StringComparer.Ordinal)
        {
            ["width"] = size["width"]?.DeepClone(), ["height"] = size["height"]?.DeepClone(),
            ["gap"] = size["gap"]?.DeepClone(), ["orientation"] = size["orientation"]?.DeepClone(),
            ["dpi"] = "auto", ["language"] = "auto",
            ["fields"] = ((def["content"] as JsonObject)?["default"] as JsonObject)?.DeepClone() ?? new JsonObject(),
            ["code"] = (def["code"] as JsonObject)?["default"]?.DeepClone(),
            ["textSize"] = "normal", ["count"] = (def["count"] as JsonObject)?["default"]?.DeepClone(),
            ["output"] = Strs(def["outputs"]).FirstOrDefault(),
        };
        // Every label key starts out with catalog provenance.
        foreach (var key in lab.Keys) prov["label." + key] = "catalog";
        // "fields" merges flag by flag, so a level can switch one flag and keep the others; every
        // other key is replaced whole. The provenance of "fields" names the last source that
        // touched any flag.
        void PutLabelField(string src, JsonObject l)
        {
            foreach (var (k, v) in l)
            {
                if (k == "fields" && v is JsonObject ol)
                {
                    var cur = lab["fields"] as JsonObject ?? [];
                    foreach (var (f, fv) in ol) cur[f] = fv?.DeepClone();
                    lab["fields"] = cur;
                }
                else lab[k] = v?.DeepClone();
                prov["label." + k] = src;
            }
        }
        PutLabelField("legacy", h);
        // Each level's raw label is sanitized before merging, so invalid or disallowed properties
        // never override earlier values.
        foreach (var (src, d) in levels) PutLabelField(src, SanitizeLabelField(d!["label"], def));
        // Sheet output without a layout gets one computed from the label size; a missing width or
        // height counts as 0.
        if (PosPrintDocs.StrOf(lab["output"]) == "sheet" && !lab.ContainsKey("sheetLayout"))
        {
            lab["sheetLayout"] = DefaultSheetLayout(Num(lab["width"]) ?? 0, Num(lab["height"]) ?? 0);
            prov["label.sheetLayout"] = "catalog";
        }
        var labelOut = new JsonObject();
        // The sorted dictionary is copied into the output, which keeps the label keys in ordinal
        // order.
        foreach (var (k, v) in lab) labelOut[k] = v;
        return new JsonObject
        {
            ["kind"] = kind, ["status"] = def["status"]?.DeepClone(), ["label"] = labelOut,
            ["effective"] = Effective(), ["provenance"] = Provenance(),
        };

        // Effective and Provenance read the captured locals when called, and they return clones of
        // printer and auto so the result holds its own copies.
        JsonObject Effective() => new() { ["enabled"] = enabled, ["copies"] = copies, ["printer"] = printer.DeepClone(), ["auto"] = auto.DeepClone() };
        JsonObject Provenance() { var o = new JsonObject(); foreach (var (k, v) in prov) o[k] = v; return o; }
    }

    private static SheetDefaults SheetDefault
    {
        get
        {
            // Catalog fallback.sheetDefault, with these defaults for missing keys: A4, an 8 mm
            // margin, a 2 mm gutter and no cut lines.
            var f = (CatalogLabel["fallback"] as JsonObject)?["sheetDefault"] as JsonObject ?? [];
            return new SheetDefaults(
                PosPrintDocs.StrOf(f["page"]) ?? "A4",
                Num(f["margin"]) ?? 8, Num(f["gutter"]) ?? 2,
                PosPrintDocs.BoolOf(f["cutLines"]) == true);
        }
    }
    private sealed record SheetDefaults(string Page, double Margin, double Gutter, bool CutLines);

    /// <summary>
    /// A catalog size that matches exactly supplies its own cols and rows; otherwise the grid is
    /// computed from the page size.
    /// </summary>
    public static JsonObject DefaultSheetLayout(double width, double height)
    {
        // n labels with n−1 gaps fit when n·size + (n−1)·gap ≤ avail, which is n ≤ (avail + gap) /
        // (size + gap). The epsilon absorbs floating error, and at least one label always fits.
        // Example: A4 with an 8 mm margin leaves 194 mm, and for a 58 mm label with a 2 mm gutter
        // (194 + 2) / 60 = 3.27, giving 3 columns.
        static int Fit(double avail, double size, double gap) =>
            (int)Math.Max(1, Math.Floor((avail + gap + 1e-6) / (size + gap)));
        var def = SheetDefault;
        // Width and height are compared to the catalog sizes by exact double equality.
        foreach (var s in (CatalogLabel["sizes"] as JsonArray ?? []).OfType<JsonObject>())
            if (Num(s["w"]) == width && Num(s["h"]) == height && s["sheet"] is JsonObject dflt)
                return new JsonObject
                {
                    ["page"] = def.Page, ["cols"] = dflt["cols"]?.DeepClone(), ["rows"] = dflt["rows"]?.DeepClone(),
                    ["margin"] = def.Margin, ["gutter"] = def.Gutter, ["cutLines"] = def.CutLines,
                };
        // Page sizes are in millimetres, and any page other than Letter is treated as A4.
        var (pw, ph) = def.Page == "Letter" ? (216.0, 279.0) : (210.0, 297.0);
        var sheet = Lim["sheet"] as JsonObject;
        return new JsonObject
        {
            ["page"] = def.Page,
            ["cols"] = (int)Math.Min(Range(sheet?["cols"] as JsonObject).Max, Fit(pw - 2 * def.Margin, width, def.Gutter)),
            ["rows"] = (int)Math.Min(Range(sheet?["rows"] as JsonObject).Max, Fit(ph - 2 * def.Margin, height, def.Gutter)),
            ["margin"] = def.Margin, ["gutter"] = def.Gutter, ["cutLines"] = def.CutLines,
        };
    }

    // ---- setPrintDoc: ведомый слой (SPEC §11.2; правила — OrdersClient.setPrintDoc) ----
    public static JsonObject Patch(JsonObject file, PrintDocLevel level, string? levelId, string kind, JsonObject patch)
    {
        // Works on a deep clone, so the caller's file is not changed. A missing printDocs is
        // created with v = 1.
        var f = (JsonObject)file.DeepClone();
        var levels = f["printDocs"] as JsonObject;
        if (levels is null) f["printDocs"] = levels = new JsonObject { ["v"] = 1 };
        // Point-level edits go to the printDocs root, while workspace and device edits go to an
        // entry under byWorkspace or byDevice keyed by the id. A missing id throws
        // PrintDocsPatchException, and any level other than Point or Workspace goes to the device
        // branch.
        JsonObject lv = level switch
        {
            PrintDocLevel.Point => levels,
            PrintDocLevel.Workspace => (levels["byWorkspace"] as JsonObject ?? (JsonObject)(levels["byWorkspace"] = new JsonObject()))
                .GetIfString(levelId ?? throw new PrintDocsPatchException("label: уровню нужен id"), levels),
            _ => (levels["byDevice"] as JsonObject ?? (JsonObject)(levels["byDevice"] = new JsonObject()))
                .GetIfString(levelId ?? throw new PrintDocsPatchException("label: уровню нужен id"), levels),
        };
        var docs = lv["docs"] as JsonObject ?? (JsonObject)(lv["docs"] = new JsonObject());
        var doc = docs[kind] as JsonObject ?? (JsonObject)(docs[kind] = new JsonObject());
        foreach (var (k, v) in patch)
        {
            if (k != "label")
            {
                // In the patch, null removes a top-level doc key and any other value replaces it
                // with a clone.
                if (v is null) doc.Remove(k); else doc[k] = v.DeepClone();
                continue;
            }
            // A null "label" removes the whole label; an object is merged key by key into the
            // existing label.
            if (v is null) { doc.Remove("label"); continue; }
            var label = doc["label"] as JsonObject ?? new JsonObject();
            var src = v as JsonObject ?? [];
            foreach (var (f2, fv) in src)
            {
                // A null label property removes that property.
                if (fv is null) { label.Remove(f2); continue; }
                if (f2 == "fields" && fv is JsonObject rf)
                {
                    // Field flags merge one by one, a null flag removes it, and fields left empty
                    // are removed.
                    var cur = label["fields"] as JsonObject ?? new JsonObject();
                    foreach (var (fk, fvv) in rf)
                    {
                        if (fvv is null) cur.Remove(fk); else cur[fk] = fvv.DeepClone();
                    }
                    // The fields object is attached only when it is new, because an existing one
                    // already sits in label and a JsonNode can have only one parent.
                    if (cur.Count > 0) { if (cur.Parent is null) label["fields"] = cur; }
                    else label.Remove("fields");
                    continue;
                }
                label[f2] = fv.DeepClone();
            }
            // The same parent rule applies to label, and a label left empty is removed.
            if (label.Count > 0) { if (doc["label"] != label) doc["label"] = label; }
            else doc.Remove("label");
        }
        // An empty doc is removed from docs, but the empty docs and level containers above it
        // stay.
        if (doc.Count == 0) docs.Remove(kind);
        return f;
    }

    // ---- pickAgentLanguage/pickAgentDpi (JS) ----
    public static string GuessLanguage(string? name) =>
        Garvora.Print.Driver.PrinterLanguageWire.Wire(Garvora.Print.PrinterProfile.GuessLanguage(name));

    /// <summary>
    /// dpi comes from the label settings when they give a number; otherwise it is 300 if the device
    /// label dpi is 300, and 203 in every other case. Language is taken from the first of these
    /// that applies: an explicit setting, the device's own language if the catalog lists it, a
    /// guess from the name for label printers, then "escpos". The third return value names which of
    /// these applied.
    /// </summary>
    public static (string Language, int Dpi, string Source) LabelLanguage(JsonObject lab, JsonObject dev)
    {
        var d = dev["label"] as JsonObject;
        var dpi = (int)(PosPrintDocs.NumOf(lab["dpi"]) ?? (PosPrintDocs.NumOf(d?["dpi"]) is 300 ? 300 : 203));
        var lang = PosPrintDocs.StrOf(lab["language"]) ?? "auto";
        if (lang != "auto") return (lang, dpi, "settings");
        if (PosPrintDocs.StrOf(d?["language"]) is { } dl && Strs((CatalogLabel["enums"] as JsonObject)?["language"]).Contains(dl))
            return (dl, dpi, "device");
        if (PosPrintDocs.StrOf(dev["role"]) == "label_printer")
            return (GuessLanguage(PosPrintDocs.StrOf(dev["name"]) ?? ""), dpi, "model");
        return ("escpos", dpi, "default");
    }

    /// <summary>
    /// Looks up fallback.tapeChars by the device paper width as an integer string, such as "80";
    /// the width defaults to 58 and the character count to 32.
    /// </summary>
    private static int TapeChars(JsonObject? dev) =>
        (int)(Num(((CatalogLabel["fallback"] as JsonObject)?["tapeChars"] as JsonObject)?[
            ((int)(PosPrintDocs.NumOf(dev?["paperWidth"]) ?? 58)).ToString(CultureInfo.InvariantCulture)]) ?? 32);

    /// <summary>
    /// Produces names such as "A4: 3×6".
    /// </summary>
    private static string SheetName(JsonObject s) =>
        $"{PosPrintDocs.StrOf(s["page"])}: {Num(s["cols"])}×{Num(s["rows"])}";

    // ---- resolveLabelTarget: оффлайн-окно наперёд: только заведённые устройства И МОСТ;
    // ответ = реальная цель печати, а не цель проверки сервера. ----
    public static JsonObject Target(JsonObject res, bool bridge, IReadOnlyList<JsonObject> devices, bool auto = false)
    {
        // Checks run in this order: disabled gives "off", a missing label gives "legacy", sheet
        // output gives "sheet" with no device needed, and no bridge gives "none" or "ask". After
        // that come tape output, ask mode, a label printer, substitution by tape, and finally
        // "none" or "ask" with sheet and tape choices. With auto set, the result is never "ask".
        var eff = res["effective"] as JsonObject ?? [];
        if (PosPrintDocs.BoolOf(eff["enabled"]) == false) return new JsonObject { ["route"] = "off" };
        if (res["label"] is not JsonObject el)
            return new JsonObject { ["route"] = "legacy", ["reason"] = "no_label_settings" };
        // A missing label dimension counts as 0 mm.
        static double MmNum(JsonNode? n) => Num(n) ?? 0;
        var w = MmNum(el["width"]);
        var h = MmNum(el["height"]);
        // Formats millimetres without trailing zeros in invariant culture, so 58 gives "58" and
        // 57.5 gives "57.5"; a missing value gives an empty string.
        static string MmText(JsonNode? n) => Num(n) is { } d0 ? d0.ToString("0.##########", CultureInfo.InvariantCulture) : "";
        // The first receipt printer serves as the role-mode target for tape and as the tape choice
        // when asking.
        var rcpt = devices.FirstOrDefault(d => PosPrintDocs.StrOf(d["role"]) == "receipt_printer");
        static JsonObject Tgt(JsonObject d) => new()
        {
            ["deviceId"] = d["id"]?.DeepClone(), ["role"] = d["role"]?.DeepClone(), ["name"] = d["name"]?.DeepClone(),
        };
        if (PosPrintDocs.StrOf(el["output"]) == "sheet")
        {
            // Uses the label's sheet layout, or a default computed from its size.
            var sheet = (el["sheetLayout"] as JsonObject) ?? DefaultSheetLayout(w, h);
            return new JsonObject { ["route"] = "sheet", ["target"] = new JsonObject { ["name"] = SheetName(sheet) }, ["sheetLayout"] = sheet.DeepClone() };
        }
        if (!bridge)
            return auto
                ? new JsonObject { ["route"] = "none", ["reason"] = "no_bridge" }
                : new JsonObject
                {
                    ["route"] = "ask", ["reason"] = "no_bridge",
                    ["choices"] = new JsonArray(
                        new JsonObject { ["output"] = "browser", ["name"] = MmText(el["width"]) + "×" + MmText(el["height"]) },
                        new JsonObject { ["output"] = "sheet", ["name"] = SheetName(DefaultSheetLayout(w, h)) }),
                };
        var p = (eff["printer"] as JsonObject) ?? new JsonObject { ["mode"] = "role" };
        var mode = PosPrintDocs.StrOf(p["mode"]);
        // Device mode finds the listed device by id and gives null if it is not listed; every
        // other mode gives the receipt printer.
        JsonObject? Chosen() => mode == "device" ? devices.FirstOrDefault(d => PosPrintDocs.StrOf(d["id"]) == PosPrintDocs.StrOf(p["deviceId"])) : rcpt;
        if (PosPrintDocs.StrOf(el["output"]) == "tape")
        {
            if (Chosen() is not { } t) return new JsonObject { ["route"] = auto ? "none" : "ask", ["reason"] = "no_receipt_printer" };
            // substituted is true whenever the tape target is not a label printer.
            return new JsonObject { ["route"] = "tape", ["target"] = Tgt(t), ["substituted"] = PosPrintDocs.StrOf(t["role"]) != "label_printer", ["tapeChars"] = TapeChars(t) };
        }
        // In auto mode, ask mode falls through to the label-printer pick below.
        if (mode == "ask" && !auto)
            return new JsonObject
            {
                ["route"] = "ask",
                ["choices"] = new JsonArray(
                    devices.Where(d => PosPrintDocs.StrOf(d["role"]) == "label_printer")
                        .Select(d => (JsonNode?)new JsonObject { ["output"] = "label", ["name"] = d["name"]?.DeepClone() }).ToArray()),
            };
        // Modes other than device take the first label printer.
        var cur = mode == "device" ? Chosen() : devices.FirstOrDefault(d => PosPrintDocs.StrOf(d["role"]) == "label_printer");
        if (cur is not null && PosPrintDocs.StrOf(cur["role"]) == "label_printer")
        {
            var (lang, dpi, source) = LabelLanguage(el, cur);
            return new JsonObject { ["route"] = "label", ["target"] = Tgt(cur), ["language"] = lang, ["dpi"] = dpi };
        }
        if (cur is not null)
            return new JsonObject { ["route"] = "tape", ["target"] = Tgt(cur), ["substituted"] = true, ["reason"] = "device_not_label_printer", ["tapeChars"] = TapeChars(cur) };
        if (auto) return new JsonObject { ["route"] = "none", ["reason"] = "no_label_printer" };
        // With no label printer, the user can choose a default sheet or, if a receipt printer
        // exists, tape.
        var defaultSheet = DefaultSheetLayout(w, h);
        var choices = new JsonArray(new JsonObject { ["output"] = "sheet", ["name"] = SheetName(defaultSheet) });
        if (rcpt is not null) choices.Add(new JsonObject { ["output"] = "tape", ["name"] = rcpt["name"]?.DeepClone() });
        return new JsonObject { ["route"] = "ask", ["reason"] = "no_label_printer", ["choices"] = choices };
    }

    // ---- labelCountFor (jCount) ----
    public static (IReadOnlyList<(string Id, int Copies)> Jobs, int Total, bool Cut) Count(
        JsonObject res, IReadOnlyList<(string Id, double? Qty)> lines, bool auto = false, double? asked = null)
    {
        var lim = Lim;
        // Defaults: 99 labels per line and 200 per batch; the copies cap is the catalog copies
        // maximum, held within int range.
        var perLine = (int)(Num(lim["perLine"]) ?? 99);
        var batch = (int)(Num(lim["batch"]) ?? 200);
        var ccap = (int)Math.Min(int.MaxValue, Range(lim["copies"] as JsonObject).Max);
        // A missing count mode means one label per line.
        var count = PosPrintDocs.StrOf(((res["label"] as JsonObject)?["count"])) ?? "one";
        var copies = (int)(Num((res["effective"] as JsonObject)?["copies"]) ?? 1);
        var total = 0;
        var cut = false;
        var jobs = new List<(string, int)>();
        foreach (var (id, qty) in lines)
        {
            var c = 1;
            // perQty uses a positive whole quantity capped at perLine, and fractional or missing
            // quantities give 1. Ask mode rounds the asked number into 1..perLine; in auto mode,
            // ask gives 1.
            if (count == "perQty") c = (qty is { } q && q > 0 && q == Math.Floor(q)) ? (int)Math.Min(perLine, q) : 1;
            else if (count == "ask" && !auto) c = (int)Math.Max(1, Math.Min(perLine, PosPrintDocs.JsRound(asked ?? 1)));
            // Each line is multiplied by the effective copies and capped at the copies limit.
            c = Math.Min(ccap, c * copies);
            // The batch cap cuts the line that would overflow and sets cut; the next line then
            // gets 0 and stops the loop. Example: with a batch of 200 and lines of 150 and 80, the
            // second line is cut to 50, the total is 200 and cut is true.
            if (total + c > batch) { c = batch - total; cut = true; }
            if (c <= 0) { cut = true; break; }
            jobs.Add((id, c));
            total += c;
        }
        return (jobs, total, cut);
    }

    // ---- labelJobFor (jLabelJob) ----
    /// <summary>
    /// <paramref name="target"/> — выход resolveLabelTarget (C#: маршрут «label», язык, dpi).
    /// Ошибки возвращаются объектом с полем «error».
    /// </summary>
    public static JsonObject Job(JsonObject res, JsonObject target, JsonObject rasterRef, string objectId, string deviceId, int press, int index, int copies)
    {
        // Needs a resolved label and a "label" route with a target object; otherwise the error
        // carries the route name.
        if (res["label"] is not JsonObject el || PosPrintDocs.StrOf(target["route"]) != "label"
            || target["target"] is not JsonObject tgt)
            return new JsonObject { ["error"] = "route " + PosPrintDocs.StrOf(target["route"]) };
        var rmax = Lim["raster"] as JsonObject;
        var w = Num(rasterRef["width"]) ?? 0;
        var hgt = Num(rasterRef["height"]) ?? 0;
        var rb = Num(rasterRef["rowBytes"]) ?? 0;
        // The raster must fit the catalog dot limits, and its rows must be tightly packed, so
        // rowBytes equals ceil(width / 8). Example: a width of 464 dots needs 58 row bytes.
        if (w > (Num(rmax?["maxWidthDots"]) ?? double.MaxValue) || hgt > (Num(rmax?["maxHeightDots"]) ?? double.MaxValue) || rb != Math.Ceiling(w / 8))
            return new JsonObject { ["error"] = "raster_size" };
        var dpi = Num(target["dpi"]) ?? 203;
        // The expected dots are millimetres × dpi / 25.4, rounded, with a tolerance of 2 dots.
        // Example: 58 × 40 mm at 203 dpi expects 463.5 → 464 by 319.7 → 320.
        var dpmm = dpi / 25.4;
        var ew = Num(el["width"]) ?? 0;
        var eh = Num(el["height"]) ?? 0;
        if (Math.Abs(w - PosPrintDocs.JsRound(ew * dpmm)) > 2 || Math.Abs(hgt - PosPrintDocs.JsRound(eh * dpmm)) > 2)
            return new JsonObject { ["error"] = "raster_mismatch" };
        var kind = PosPrintDocs.StrOf(res["kind"]) ?? "";
        var job = new JsonObject
        {
            ["type"] = "label",
            ["opId"] = $"label:{kind}:{objectId}:{deviceId}:{press}:{index}",
            ["intent"] = kind,
        };
        // The job uses the target's device id when it has one and falls back to the label_printer
        // role otherwise.
        if (tgt["deviceId"] is { } d && PosPrintDocs.StrOf(d) is { Length: > 0 }) job["deviceId"] = d.DeepClone();
        else job["role"] = "label_printer";
        // The raster is referenced only by its sha256 here; WithRasterData later replaces the hash
        // with the bits.
        job["label"] = new JsonObject
        {
            ["widthMm"] = el["width"]?.DeepClone(), ["heightMm"] = el["height"]?.DeepClone(), ["gapMm"] = el["gap"]?.DeepClone(),
            ["dpi"] = target["dpi"]?.DeepClone(), ["language"] = target["language"]?.DeepClone(), ["copies"] = copies,
            ["raster"] = new JsonObject { ["width"] = rasterRef["width"]?.DeepClone(), ["height"] = rasterRef["height"]?.DeepClone(), ["rowBytes"] = rasterRef["rowBytes"]?.DeepClone(), ["sha256"] = rasterRef["sha256"]?.DeepClone() },
        };
        return job;
    }

    /// <summary>Журнал хранит только raster.sha256; здесь вместо него подставляются сами биты (base64).</summary>
    public static JsonObject WithRasterData(JsonObject job, byte[] raster)
    {
        var o = (JsonObject)job.DeepClone();
        // Only a job with a label.raster object gets the data; the clone leaves the stored job
        // unchanged.
        if (o["label"]?["raster"] is JsonObject r) { r.Remove("sha256"); r["base64"] = Convert.ToBase64String(raster); }
        return o;
    }

    public static LabelImage ImageOf(byte[] bits, int width, int height, int rowBytes, int dpi, double widthMm, double heightMm)
    {
        // Reads MSB-first packed rows: pixel x is bit 7 − x%8 of byte x/8 in its row. Example: x =
        // 10 is byte 1 with mask 0x20. bits must hold height × rowBytes bytes.
        var bitmap = new MonoBitmap(width, height);
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
                if ((bits[y * rowBytes + x / 8] & (0x80 >> x % 8)) != 0) bitmap[x, y] = true;
        return new LabelImage(bitmap, Array.Empty<PlacedCode>(), true, dpi, widthMm, heightMm);
    }

    public static byte[]? Encode(LabelImage image, string? language, int copies, PrinterOptions opts)
    {
        // A language the wire parser does not know gives null instead of output; the options are
        // copied with that language set.
        if (Garvora.Print.Driver.PrinterLanguageWire.FromWire(language) is not { } lang) return null;
        return LabelDrivers.ForLanguage(lang).Encode(image, copies, opts with { Language = lang });
    }

    /// <summary>
    /// Макет схемы (кусок 4, JS <c>*LabelSpec(res).template</c> + <c>labelFieldsFor</c>):
    /// «spec:&lt;id&gt;», его нет в каталоге — прежний рисовальный контракт, чисто старый макет.
    /// </summary>
    public static LabelTemplate? TemplateOf(string kind)
    {
        // Only layouts that start with "spec:" produce a template, and the prefix is removed
        // before LabelWire parses the rest.
        var layout = PosPrintDocs.StrOf(Doc(kind)?["layout"]);
        return layout is not null && layout.StartsWith("spec:", StringComparison.Ordinal) ? LabelWire.TemplateFromWire(layout[5..]) : null;
    }

    /// <summary>
    /// Вход <c>LabelEngine.Render</c> по эффективному результату (кусок 4, JS
    /// <c>*LabelSpec(res)</c>): макет, размер, поля-коробки, код, кегль, ориентация и
    /// <b>фильтр памяти</b> к данным — выключенная норма пересчёта НЕ вводит (как у макета
    /// документа). <c>null</c> — схемы нет в каталоге.
    /// </summary>
    public static (LabelSettings Settings, LabelData Data, bool FlipY)? RenderInput(JsonObject res, LabelData data)
    {
        // Needs both a resolved label and a catalog template for the kind.
        if (res["label"] is not JsonObject el || TemplateOf(PosPrintDocs.StrOf(res["kind"]) ?? "") is not { } tpl) return null;
        var f = el["fields"] as JsonObject ?? [];
        bool F(string k) => PosPrintDocs.BoolOf(f[k]) == true;
        // A missing code kind counts as "auto", which still turns on the barcode; every kind
        // except none and qr means a barcode.
        var code = PosPrintDocs.StrOf((el["code"] as JsonObject)?["kind"]) ?? "auto";
        var fields = new LabelFields
        {
            Name = F("name"), Price = F("price"), Unit = F("unit"), Category = F("category"),
            Storage = F("storage"), Expiry = F("expiry"), PackedDate = F("packedDate"),
            Supplier = F("supplier"), BarcodeText = F("barcodeText"),
            Barcode = code is not ("none" or "qr"), Qr = code == "qr",
        };
        // The text scale comes from the catalog textSize map, with 1.0 when missing. Size defaults
        // to 58 × 40 mm.
        var scale = Num((CatalogLabel["textSize"] as JsonObject)?[PosPrintDocs.StrOf(el["textSize"]) ?? "normal"]) ?? 1.0;
        var landscape = PosPrintDocs.StrOf(el["orientation"]) == "landscape";
        var w = Num(el["width"]) ?? 58;
        var h = Num(el["height"]) ?? 40;
        // In landscape, width and height are swapped so the renderer lays out the label on the
        // turned canvas, and Render turns the bitmap back.
        var settings = new LabelSettings(
            tpl, landscape ? h : w, landscape ? w : h, fields,
            code == "qr" ? Garvora.Print.Label.Symbology.Auto : LabelWire.SymbologyFromWire(code), scale);
        var d = data;
        // In QR mode, the barcode value moves into QrValue, taking priority over an existing
        // QrValue, and BarcodeValue is cleared.
        if (code == "qr") d = d with { QrValue = d.BarcodeValue ?? d.QrValue, BarcodeValue = null };
        return (settings, d, landscape);
    }

    /// <summary>Битовая карта печати схемы; при <c>landscape</c> — повёрнутая на 90°.</summary>
    public static LabelImage? Render(JsonObject res, LabelData data, LabelRenderer renderer, int dpi)
    {
        if (RenderInput(res, data) is not (var settings, var rendered, var landscape)) return null;
        // Portrait images are returned as rendered.
        var image = renderer.Render(rendered, settings, dpi);
        if (!landscape) return image;
        var bm = image.Bitmap;
        // Pixel (x, y) moves to (height − 1 − y, x), a 90° clockwise turn, so the new width is the
        // old height and the millimetres are swapped back to the label's own width and height.
        var port = new MonoBitmap(bm.Height, bm.Width);
        for (var y = 0; y < bm.Height; y++)
            for (var x = 0; x < bm.Width; x++)
                if (bm[x, y]) port[bm.Height - 1 - y, x] = true;
        return new LabelImage(port, [], true, dpi, settings.HeightMm, settings.WidthMm);
    }

    /// <summary>Растр label-задания — те же биты MSB-first, что у ZPL <c>^GFA</c> (OrdersClient.jRasterOf).</summary>
    public static (byte[] Bits, JsonObject Ref) Raster(LabelImage image)
    {
        var bm = image.Bitmap;
        // Rows use the bitmap's RowBytes, and the array starts zeroed, so only set pixels write
        // bits.
        var rb = bm.RowBytes;
        var bits = new byte[rb * bm.Height];
        for (var y = 0; y < bm.Height; y++)
            for (var x = 0; x < bm.Width; x++)
                if (bm[x, y]) bits[y * rb + x / 8] |= (byte)(0x80 >> x % 8);
        // A lowercase hex SHA-256 of exactly these bytes is what Job copies into the job's raster
        // reference.
        var sha = Convert.ToHexString(SHA256.HashData(bits)).ToLowerInvariant();
        return (bits, new JsonObject { ["width"] = bm.Width, ["height"] = bm.Height, ["rowBytes"] = rb, ["sha256"] = sha });
    }

    /// <summary>
    /// Returns the child object under the key, creating and storing a new one when the key is
    /// missing or holds a non-object.
    /// </summary>
    private static JsonObject? GetIfString(this JsonObject obj, string key, JsonObject levels)
    {
        if (obj[key] is not JsonObject o) obj[key] = o = new JsonObject();
        return o;
    }

    /// <summary>
    /// The workspace and device ids choose which stored levels apply, and OneTime is a doc applied
    /// last. Inventory, KdsStation and ShelfLife are the legacy sources read by LegacyValues.
    /// </summary>
    public sealed record Context(
        string? WorkspaceId = null,
        string? DeviceId = null,
        JsonObject? OneTime = null,
        JsonObject? Inventory = null,
        JsonObject? KdsStation = null,
        JsonObject? ShelfLife = null);
}
