/*
 * Turns the catalog's `sheet` section into sheet (page-format) document settings, then into a
 * print job, a bridge request and PDF render payloads. `Catalog` reads the section once. `Inject`
 * builds a resolver-ready copy where each sheet doc appears as a tape-shaped doc. `Resolve` runs
 * the shared resolver against that copy and keeps only what the sheet variant's caps allow. It
 * adds catalog defaults, legacy values and each level's `sheet` group, recording where every value
 * came from. `SettingsOf`, `AssetsOf`, `SnapshotOf` and `PdfRequest` build the render request, and
 * `PrintAsync` sends the rendered PDF to the bridge, falling back to the system print.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Garvora.Orders.Bill;
using Garvora.Pos.Money;

namespace Garvora.Pos.Print;

/// <summary>
/// Sheet (page-format) variants of print documents: the catalog's `sheet` section, the effective
/// settings of a document, its print job and the payloads for rendering the PDF. The global paper
/// stays tape; a document switches to its sheet variant only through its own `paper=sheet`.
/// </summary>
public static partial class PosPrintDocsSheet
{
    public const string PdfRoute = "/admin/crm/pos-sheet";

    /// <summary>
    /// Both lazies read `PosPrintDocCatalog.Current.Root` once, on first access, and keep that
    /// result for the life of the process; `Resolve` and the other members that default to `Cat`
    /// all share these two instances.
    /// </summary>
    private static readonly Lazy<Catalog> SharedCatalog = new(() => new Catalog(PosPrintDocCatalog.Current.Root));
    private static readonly Lazy<PosPrintDocCatalog> SharedInjected =
        new(() => Inject(PosPrintDocCatalog.Current.Root));

    /// <summary>The `sheet` section of the print document catalog.</summary>
    public sealed class Catalog
    {
        /// <summary>
        /// Raw `sheet.enums` object, read only through `Enum`; missing in the file means every
        /// `Enum` lookup returns an empty list.
        /// </summary>
        private readonly JsonObject _enums;

        public Catalog(JsonObject raw)
        {
            // Each missing or non-object section becomes an empty object, so later indexers return
            // null instead of throwing.
            Sheet = raw["sheet"] as JsonObject ?? new JsonObject();
            _enums = Sheet["enums"] as JsonObject ?? new JsonObject();
            Limits = Sheet["limits"] as JsonObject ?? new JsonObject();
            Defaults = Sheet["defaults"] as JsonObject ?? new JsonObject();
            // Maps a tape kind to its sheet kinds in catalog order; `VariantFor` depends on that
            // order to pick the first matching variant.
            var variants = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
            if (Sheet["variants"] is JsonObject vs)
                foreach (var (k, n) in vs)
                    variants[k] = Strs(n);
            Variants = variants;
            var docs = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
            // Docs without a string `kind` are dropped, and when two docs share a kind the later
            // one replaces the earlier.
            foreach (var d in (Sheet["docs"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            {
                var kind = PosPrintDocs.StrOf(d["kind"]);
                if (kind is not null) docs[kind] = d;
            }
            Docs = docs;
            var margin = Limits["margin"] as JsonObject;
            // Limits fall back to fixed defaults when absent: margins 5 to 40, 12 columns, and 4 *
            // 1024 * 1024 = 4,194,304 PDF bytes; the int casts truncate, so a limit of 7.9 becomes
            // 7.
            MarginMin = (int)(PosPrintDocs.NumOf(margin?["min"]) ?? 5);
            MarginMax = (int)(PosPrintDocs.NumOf(margin?["max"]) ?? 40);
            ColumnsMax = (int)(PosPrintDocs.NumOf(Limits["columns"]) ?? 12);
            PdfBytes = (long)(PosPrintDocs.NumOf(Limits["pdfBytes"]) ?? 4 * 1024 * 1024);
        }

        public JsonObject Sheet { get; }
        public JsonObject Limits { get; }
        public JsonObject Defaults { get; }
        public IReadOnlyDictionary<string, IReadOnlyList<string>> Variants { get; }
        public IReadOnlyDictionary<string, JsonObject> Docs { get; }
        public int MarginMin { get; }
        public int MarginMax { get; }
        public int ColumnsMax { get; }
        public long PdfBytes { get; }

        /// <summary>
        /// Returns the string entries of one enum list; a missing key or a non-array gives an empty
        /// list.
        /// </summary>
        public IReadOnlyList<string> Enum(string k) => Strs(_enums[k]);
    }

    /// <summary>Values taken over from the previous kind's layout.</summary>
    public sealed record Legacy(
        bool? Logo = null, bool? Requisites = null, string? Footer = null,
        IReadOnlyDictionary<string, bool>? Blocks = null);

    public static Catalog Cat => SharedCatalog.Value;

    /// <summary>
    /// The same catalog as <see cref="Cat"/>, in the shape the document resolver accepts: the sheet docs
    /// are registered as docs, the tape ones keep theirs.
    /// </summary>
    public static PosPrintDocCatalog Injected => SharedInjected.Value;

    /// <summary>A copy of the catalog file: tape docs intact, the sheet docs added.</summary>
    public static PosPrintDocCatalog Inject(JsonObject raw)
    {
        // The raw object is parsed for its sheet docs and deep-cloned, so the caller's catalog
        // node is not modified.
        var parsed = new Catalog(raw);
        var merged = (JsonObject)raw.DeepClone();
        // Already present: the injected catalog. Copy it as-is.
        var docs = merged["docs"] as JsonArray ?? new JsonArray();
        // This `if` governs the whole `foreach` below: when any doc kind already starts with
        // `sheet.`, the input is treated as already injected and no docs are added, so injecting
        // twice does not duplicate entries.
        if (!docs.OfType<JsonObject>().Any(d => PosPrintDocs.StrOf(d["kind"])?.StartsWith("sheet.", StringComparison.Ordinal) ?? false))
        foreach (var (kind, d) in parsed.Docs)
        {
            var caps = Strs(d["caps"]);
            // Every sheet doc becomes a doc in the `sheet` group with status `planned`; a missing
            // `task` becomes `none`.
            var eff = new JsonObject { ["kind"] = kind, ["group"] = "sheet", ["status"] = "planned", ["task"] = PosPrintDocs.StrOf(d["task"]) ?? "none" };
            foreach (var k in new[] { "title", "hint", "verticals" })
                if (d[k] is { } v) eff[k] = v.DeepClone();
            // Role, routing and `fiscalPrinter` are fixed here rather than copied from the sheet
            // doc, so no injected sheet doc can target a fiscal printer.
            eff["role"] = "receipt_printer";
            eff["routing"] = "role";
            foreach (var k in new[] { "money", "pii" })
                if (d[k] is { } v) eff[k] = v.DeepClone();
            eff["fiscalPrinter"] = "never";
            // Sheet caps are translated to tape cap names through `TapeCap`, for example
            // `font.size` becomes `font`; caps without a tape equivalent are dropped from `caps`.
            eff["caps"] = new JsonArray(caps.Where(TapeCap.ContainsKey).Select(c => (JsonNode)TapeCap[c]).ToArray());
            var blocks = new JsonArray();
            // Blocks keep only `id` and `default`, plus a `title` looked up by id in the catalog's
            // `sheet.blocks` map when one exists; non-object entries are skipped.
            foreach (var b in d["blocks"] as JsonArray ?? [])
                if (b is JsonObject bo)
                {
                    var nb = new JsonObject();
                    if (bo["id"] is { } bid) nb["id"] = bid.DeepClone();
                    if (bo["default"] is { } bd) nb["default"] = bd.DeepClone();
                    if (PosPrintDocs.StrOf(bo["id"]) is { } id && parsed.Sheet["blocks"] is JsonObject all && all[id] is { } nm)
                        nb["title"] = nm.DeepClone();
                    blocks.Add(nb);
                }
            eff["blocks"] = blocks;
            if (d["auto"] is { } au) eff["auto"] = au.DeepClone();
            eff["legacy"] = new JsonObject();
            if (d["sample"] is { } sm) eff["sample"] = sm.DeepClone();
            // The v2 caps (`codes`, `markup`, `autoWhen`) go under `v2.caps` instead of `caps`;
            // any other sheet cap outside `TapeCap` appears in neither list.
            eff["v2"] = new JsonObject { ["caps"] = new JsonArray(caps.Where(V2Cap.Contains).Select(c => (JsonNode)c).ToArray()) };
            docs.Add(eff);
        }
        merged["docs"] = docs;
        // Round-tripping through a JSON string lets `PosPrintDocCatalog.Parse` process the merged
        // catalog exactly as it would a catalog file.
        return PosPrintDocCatalog.Parse(merged.ToJsonString());
    }

    /// <summary>
    /// A non-array node yields an empty list, and entries for which `StrOf` gives null are filtered
    /// out rather than kept as nulls.
    /// </summary>
    private static IReadOnlyList<string> Strs(JsonNode? e) =>
        (e is JsonArray a ? a : new JsonArray()).Select(PosPrintDocs.StrOf).OfType<string>().ToList();

    // Sheet caps mapped to the tape caps of the injected docs.
    private static readonly Dictionary<string, string> TapeCap = new(StringComparer.Ordinal)
    {
        ["enabled"] = "enabled", ["copies"] = "copies", ["header"] = "header", ["footer"] = "footer",
        ["lang"] = "lang", ["blocks"] = "blocks", ["auto"] = "auto", ["font.size"] = "font",
    };
    /// <summary>
    /// Caps carried only in the injected doc's `v2` block.
    /// </summary>
    private static readonly HashSet<string> V2Cap = new(StringComparer.Ordinal) { "codes", "markup", "autoWhen" };

    /// <summary>
    /// This order fixes the key order of the resolved `effective` object; `sheet` is appended after
    /// these in `Resolve`.
    /// </summary>
    private static readonly string[] CommonKeys =
        ["enabled", "copies", "header", "footer", "byChannel", "lang", "blocks", "auto", "autoWhen", "codes", "markup", "font"];

    // --------------------------- sanitizer ------------------------------------

    private static string S(JsonNode? v, int max)
    {
        // Null input gives an empty string; otherwise the `JsTrim` result is cut to `max`
        // characters, so "  abcd " with max 3 yields "abc".
        var s = PosPrintDocs.StrOf(v);
        return s is null ? "" : PosPrintDocs.JsTrim(s).Length <= max ? PosPrintDocs.JsTrim(s) : PosPrintDocs.JsTrim(s)[..max];
    }

    /// <summary>
    /// Image ids are `simg_` plus 1 to 24 ASCII letters or digits; `\z` rejects a trailing newline
    /// that `$` would accept.
    /// </summary>
    [GeneratedRegex("^simg_[A-Za-z0-9]{1,24}\\z")] private static partial Regex ImageIdRx();
    [GeneratedRegex("^[A-Za-z0-9_.:-]{1,120}\\z")] private static partial Regex DeviceRx();
    /// <summary>
    /// Checks only the base64 alphabet followed by optional padding; it does not require the length
    /// to be a multiple of four.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9+/]+=*\\z")] private static partial Regex B64Rx();
    /// <summary>
    /// Matches only a PNG or JPEG base64 data-URL prefix, which callers strip before checking or
    /// sending the data.
    /// </summary>
    [GeneratedRegex("^data:image/(png|jpeg);base64,")] private static partial Regex DataUrlRx();

    public static readonly IReadOnlySet<string> ReplaceWholeInSheet =
        new HashSet<string>(StringComparer.Ordinal) { "margins", "printer" };

    /// <summary>
    /// A `paper` value counts only for a tape kind that has sheet variants, and only as `tape` or `sheet`;
    /// otherwise the result is <c>null</c>.
    /// </summary>
    public static string? SanitizePaperField(JsonNode? raw, string tapeKind, Catalog? cat = null)
    {
        // The `or` pattern binds to `is`, so the condition reads: the kind has sheet variants AND
        // the value is `tape` or `sheet`; for example `sheet` on a kind without variants gives
        // null.
        var tape = (cat ?? Cat).Variants.ContainsKey(tapeKind) && PosPrintDocs.StrOf(raw) is "tape" or "sheet";
        return !tape ? null : PosPrintDocs.StrOf(raw);
    }

    /// <summary>
    /// A level's `sheet` value reduced to what the variant allows: only the keys its `sheetCaps`
    /// lists and that carry a value; anything else is not set at all.
    /// </summary>
    public static JsonObject SanitizeSheetField(JsonNode? raw, JsonObject variantDoc, Catalog? cat = null)
    {
        // Non-object input and keys not in the variant's `sheetCaps` give nothing; values are
        // deep-cloned because a JsonNode can belong to only one parent.
        var o = new JsonObject();
        if (raw is not JsonObject r) return o;
        var caps = Strs(variantDoc["sheetCaps"]).ToHashSet(StringComparer.Ordinal);
        foreach (var (k, v) in r)
            if (v is not null && caps.Contains(k)) o[k] = v.DeepClone();
        return o;
    }

    /// <summary>
    /// Collects the ids of stored sheet images that pass every check, up to the `images` limit;
    /// `Resolve` and `AssetsOf` only honor stamp and signature references found here.
    /// </summary>
    public static IReadOnlySet<string> SheetImageIds(JsonNode? raw, Catalog? cat = null)
    {
        var c = cat ?? Cat;
        // Reads an integer limit from the catalog, falling back to the given default when the key
        // is absent or not numeric.
        int L(string t, int d) => PosPrintDocs.NumOf(c.Limits[t]) is { } v ? (int)v : d;
        var keep = new HashSet<string>(StringComparer.Ordinal);
        if (raw is not JsonObject cur) return keep;
        var max = L("images", 3); var maxB64 = L("imageB64", 98304);
        var maxW = L("imageW", 1200); var maxH = L("imageH", 1200);
        foreach (var (id, n) in cur)
        {
            // The cap counts only accepted images, so invalid entries do not use up slots; with
            // the default of 3, a fourth valid image is ignored, in object order.
            if (keep.Count >= max) break;
            if (n is not JsonObject o || !ImageIdRx().IsMatch(id)) continue;
            var mime = PosPrintDocs.StrOf(o["mime"]);
            if (mime is not ("image/png" or "image/jpeg")) continue;
            if (PosPrintDocs.StrOf(o["data"]) is not { } d0) continue;
            // The data-URL prefix is removed first, so the size limit and alphabet check apply to
            // the bare base64 text.
            var b64 = DataUrlRx().Replace(d0, "");
            // Width and height go through `JsNumber` and `JsRound` before the range check, so both
            // must land in 1 to the limit (1200 by default).
            var width = PosPrintDocs.JsRound(PosPrintDocs.JsNumber(o["width"]));
            var height = PosPrintDocs.JsRound(PosPrintDocs.JsNumber(o["height"]));
            if (b64.Length > 0 && b64.Length <= maxB64 && B64Rx().IsMatch(b64) && width > 0 && width <= maxW && height > 0 && height <= maxH)
                keep.Add(id);
        }
        return keep;
    }

    /// <summary>Finds the first sheet doc suitable for the vertical, in catalog order.</summary>
    public static JsonObject? VariantFor(string tapeKind, string? vertical, Catalog? cat = null)
    {
        // Walks the tape kind's variants in catalog order and returns the first doc whose
        // `verticals` is the string `all` or an array containing the vertical; a null vertical
        // matches only `all`.
        var c = cat ?? Cat;
        if (!c.Variants.TryGetValue(tapeKind, out var kinds)) return null;
        foreach (var kind in kinds)
            if (c.Docs.TryGetValue(kind, out var doc))
            {
                var v = doc["verticals"];
                if (PosPrintDocs.StrOf(v) == "all" || vertical is not null && Strs(v).Contains(vertical))
                    return doc;
            }
        return null;
    }

    /// <summary>
    /// Builds the override levels in ascending precedence: point, workspace, device, then the
    /// one-time level, since `Resolve` applies them in list order and the last value wins.
    /// </summary>
    private static List<(JsonObject?, string)> Levels(string kind, JsonObject? file, PrintDocResolveContext ctx)
    {
        var use = file ?? new JsonObject();
        var list = new List<(JsonObject?, string)>();
        if (use["printDocs"] is JsonObject pd)
        {
            // The point entry is added whenever `printDocs` exists, even with a null doc, so
            // callers must skip null entries.
            list.Add((DocOf(pd["docs"], kind), "point"));
            var ws = ctx.WorkspaceId;
            // A workspace level counts only when that workspace also appears in the file's
            // top-level `workspaces` map.
            if (!string.IsNullOrEmpty(ws) && (use["workspaces"] as JsonObject)?[ws] is JsonObject)
                if ((pd["byWorkspace"] as JsonObject)?[ws] is JsonObject b)
                    list.Add((DocOf(b["docs"], kind), "workspace"));
            var dev = ctx.DeviceId;
            if (!string.IsNullOrEmpty(dev) && (pd["byDevice"] as JsonObject)?[dev] is JsonObject d)
                list.Add((DocOf(d["docs"], kind), "device"));
        }
        // The one-time level is added even when the file has no `printDocs`.
        if (ctx.OneTime is { } ot) list.Add((ot, "oneTime"));
        return list;
    }

    /// <summary>
    /// Resolves the document card state. Tape documents keep the global `paper=tape` and switch to
    /// their own sheet variant only through a document `paper=sheet` override.
    /// What comes through is `enabled`, `copies`, `header`, `footer`, `byChannel`, `lang`, `blocks`,
    /// `auto`, `autoWhen`, `codes`, `markup`, `font` and the `sheet` group.
    /// </summary>
    public static JsonObject? Resolve(
        string kind, JsonObject? file, PrintDocResolveContext? ctx = null,
        string? vertical = null, Legacy? legacy = null)
    {
        // Returns null for a kind that is neither a sheet kind nor a tape kind with variants, and
        // when the shared resolver returns null.
        var cat = Cat;
        var context = ctx ?? new PrintDocResolveContext();
        var levels = Levels(kind, file, context);
        // A sheet kind finds its variant doc directly; a tape kind has none here and must earn one
        // through `paper`.
        cat.Docs.TryGetValue(kind, out var variantDoc);
        // Provenance: setting path to the level name, `catalog` or `legacy`. Ordinal sorting makes
        // the output provenance keys come out in sorted order.
        var closure = new SortedDictionary<string, string>(StringComparer.Ordinal);
        if (variantDoc is null)
        {
            // A tape kind: only a `paper=sheet` override leads to its sheet variant.
            if (!cat.Variants.ContainsKey(kind)) return null;
            var tapePaper = "tape";
            // The last level with a valid `paper` wins: point `sheet` then device `tape` ends as
            // `tape`, with provenance pointing at `device`.
            foreach (var (f, s) in levels)
            {
                if (SanitizePaperField(f?["paper"], kind, cat) is { } dp) { tapePaper = dp; closure["paper"] = s; }
            }
            // Tape results carry null `sheetKind` and `effective`, plus the provenance gathered so
            // far.
            if (tapePaper != "sheet")
                return Only("tape");
            variantDoc = VariantFor(kind, vertical, cat);
            // `paper=sheet` was asked for but no variant fits the vertical, so the document stays
            // on tape with reason `no-variant`.
            if (variantDoc is null) return Only("tape", "no-variant");
        }
        PrintDocResolved? resolved;
        // The shared resolver runs with the injected catalog in scope for the `using` block, so it
        // can see sheet kinds. It is called with the original `kind`, so a tape kind switched to
        // sheet is resolved from its tape doc's levels.
        using (PosPrintDocCatalog.Use(Injected))
        {
            resolved = PosPrintDocResolver.Resolve(kind, file, context);
        }
        if (resolved is null) return null;
        // `be` holds the resolver's effective values and `bp` its provenance; everything below
        // copies from these only when the variant's caps allow it.
        var be = resolved.Effective.ToJson();
        var bp = resolved.Provenance;
        // These are sheet cap names, such as `font.size`, not the translated tape names.
        var caps = Strs(variantDoc["caps"]).ToHashSet(StringComparer.Ordinal);
        var eff = new Dictionary<string, JsonNode?>(StringComparer.Ordinal);
        if (Cap("enabled")) Carry("enabled");
        if (Cap("copies")) Carry("copies");
        foreach (var k in new[] { "header", "footer" })
            if (Cap(k)) Carry(k);
        // Keeps per-channel header and footer only where the matching cap is present; channels
        // left with neither are omitted from `byChannel`.
        JsonObject ByChannel()
        {
            var chEff = new JsonObject();
            var bc = be["byChannel"] as JsonObject ?? new JsonObject();
            foreach (var (k, o) in bc)
            {
                var src = o as JsonObject ?? new JsonObject();
                var ch = new JsonObject();
                foreach (var p in new[] { "header", "footer" })
                {
                    if (src[p] is { } v && Cap(p))
                    {
                        ch[p] = v.DeepClone();
                        if (bp.TryGetValue("byChannel." + k + "." + p, out var s)) closure["byChannel." + k + "." + p] = s;
                    }
                }
                if (ch.Count > 0) chEff[k] = ch;
            }
            return chEff;
        }
        // `byChannel` is emitted (possibly empty) whenever header or footer is capped.
        if (Cap("header") || Cap("footer")) eff["byChannel"] = ByChannel();
        // Only `lang.primary` passes through; other lang fields from the resolver are dropped.
        if (Cap("lang"))
        {
            var lang = new JsonObject();
            if ((be["lang"] as JsonObject)?["primary"] is { } primary) lang["primary"] = primary.DeepClone();
            eff["lang"] = lang;
            if (bp.TryGetValue("lang.primary", out var src)) closure["lang.primary"] = src;
        }
        // Only `font.size` passes through, under a `font` object, even when the resolver produced
        // more font fields.
        if (Cap("font.size"))
        {
            var font = new JsonObject();
            if ((be["font"] as JsonObject)?["size"] is { } size) font["size"] = size.DeepClone();
            eff["font"] = font;
            if (bp.TryGetValue("font.size", out var src)) closure["font.size"] = src;
        }
        if (Cap("auto")) Carry("auto");
        // These three are added only when the resolver produced a value, so an unset code list
        // does not appear as an empty key.
        foreach (var k in new[] { "codes", "markup", "autoWhen" }) if (Cap(k) && be[k] is not null) Carry(k);
        // The vocabulary comes from the variant doc, effective values from defaults/level.
        var boolBlocks = new Dictionary<string, bool>(StringComparer.Ordinal);
        var blockKeys = new List<string>();
        // The block list and its order come from the variant doc; a missing or non-boolean
        // `default` means off, and each block starts with provenance `catalog`.
        foreach (var b in variantDoc["blocks"] as JsonArray ?? [])
            if (b is JsonObject bo && PosPrintDocs.StrOf(bo["id"]) is { } id)
            { boolBlocks[id] = PosPrintDocs.BoolOf(bo["default"]) ?? false; closure["blocks." + id] = "catalog"; blockKeys.Add(id); }

        // sheet: catalog defaults, then legacy values, then each level's sheet.
        var sheet = new Dictionary<string, JsonNode?>(StringComparer.Ordinal);
        var sheetOrder = new List<string>();
        var sc = Strs(variantDoc["sheetCaps"]).ToHashSet(StringComparer.Ordinal);
        // Records a key's position only on first insertion, so later overrides keep the key in its
        // original place in the output.
        void Put(string k, JsonNode? v)
        {
            if (!sheet.ContainsKey(k)) sheetOrder.Add(k);
            sheet[k] = v;
        }
        void Sheet(string k, JsonNode? v)
        { if (v is null || !sc.Contains(k)) return; Put(k, v.DeepClone()); closure["sheet." + k] = "catalog"; }

        // Docs with status `existing` get no catalog defaults here; only legacy values and level
        // values fill their sheet group.
        if (PosPrintDocs.StrOf(variantDoc["status"]) != "existing")
        {
            var def = cat.Defaults;
            Sheet("size", variantDoc["size"]); Sheet("orientation", variantDoc["orientation"]);
            Sheet("margins", def["margins"]); Sheet("logo", def["logo"]);
            Sheet("requisites", def["requisites"]); Sheet("stamp", def["stamp"]);
            Sheet("signature", def["signature"]);
            Sheet("columns", (variantDoc["columns"] as JsonObject)?["default"]);
            Sheet("printer", def["printer"]);
        }

        // Legacy values count only where the variant doc's `legacy` lists them.
        if (legacy is not null && variantDoc["legacy"] is JsonObject lk)
        {
            // Each legacy value applies only when the variant doc's `legacy` object names it, the
            // value is present, and the matching sheet cap or block exists.
            if (lk["logo"] is not null && legacy.Logo is { } l && sc.Contains("logo"))
            { Put("logo", l); closure["sheet.logo"] = "legacy"; }
            if (lk["requisites"] is not null && legacy.Requisites is { } r && sc.Contains("requisites"))
            { Put("requisites", r); closure["sheet.requisites"] = "legacy"; }
            // The legacy footer replaces the footer only while its provenance is still `catalog`;
            // a level override, or a footer with no recorded provenance, keeps the resolved text.
            if (lk["footer"] is not null && legacy.Footer is { } fl && Cap("footer") && closure.GetValueOrDefault("footer") == "catalog")
            { eff["footer"] = fl; closure["footer"] = "legacy"; }
            foreach (var (k, v) in legacy.Blocks ?? new Dictionary<string, bool>())
                if (lk["blocks." + k] is not null && boolBlocks.ContainsKey(k))
                { boolBlocks[k] = v; closure["blocks." + k] = "legacy"; }
        }

        // Levels are applied in the order `Levels` built them, so a device value beats a workspace
        // value, which beats a point value.
        foreach (var (f, s) in levels)
        {
            if (f is null) continue;
            // Level blocks affect only ids the variant doc declares, and only boolean values
            // count.
            if (Cap("blocks") && f["blocks"] is JsonObject bl)
                foreach (var id in blockKeys)
                    if (PosPrintDocs.BoolOf(bl[id]) is { } v) { boolBlocks[id] = v; closure["blocks." + id] = s; }
            foreach (var (k, v) in SanitizeSheetField(f["sheet"], variantDoc, cat))
            { Put(k, v!.DeepClone()); closure["sheet." + k] = s; }
        }

        if (Cap("blocks"))
        {
            var b = new JsonObject();
            foreach (var id in blockKeys) b[id] = boolBlocks[id];
            eff["blocks"] = b;
        }
        // Image checks use the point-level `sheetImages` store of the file, whichever level chose
        // the stamp or signature.
        var sheetImageIds = SheetImageIds((file?["printDocs"] as JsonObject)?["sheetImages"], cat);
        foreach (var k in new[] { "stamp", "signature" })
            if (sheet.TryGetValue(k, out var visualValue))
            {
                var visual = PosPrintDocs.StrOf(visualValue);
                // A stamp or signature pointing at an image that failed the checks is forced to
                // `none`, while its provenance keeps the level that set it.
                if (visual is not null && visual != "none" && !sheetImageIds.Contains(visual)) sheet[k] = "none";
            }
        var sheetObject = new JsonObject();
        foreach (var k in sheetOrder) sheetObject[k] = sheet[k];
        eff["sheet"] = sheetObject;

        var common = new JsonObject();
        // Only keys actually produced are copied, in `CommonKeys` order followed by `sheet`.
        foreach (var k in CommonKeys.Append("sheet")) if (eff.TryGetValue(k, out var v)) common[k] = v;
        return Only("sheet", null, PosPrintDocs.StrOf(variantDoc["kind"]), common);

        bool Cap(string cap) => caps.Contains(cap);
        // Copies one resolved value and its provenance when present; `pk` defaults to the same
        // key.
        void Carry(string k, string? pk = null)
        {
            pk ??= k;
            if (be[k] is { } v) eff[k] = v.DeepClone();
            if (bp.TryGetValue(pk, out var s)) closure[pk] = s;
        }
        // Builds the result shape shared by tape and sheet outcomes; `sheetKind` and `effective`
        // are always written, as JSON null for tape results.
        JsonObject Only(string paper, string? reason = null, string? sheetKind = null, JsonObject? effective = null)
        {
            var result = new JsonObject { ["settingsKind"] = kind, ["paper"] = paper };
            if (reason is not null) result["reason"] = reason;
            result["sheetKind"] = sheetKind;
            result["effective"] = effective;
            var provenance = new JsonObject();
            foreach (var (pk, pv) in closure) provenance[pk] = pv;
            result["provenance"] = provenance;
            return result;
        }
    }

    internal static JsonObject? DocOf(JsonNode? docs, string kind) =>
        (docs as JsonObject)?[kind] as JsonObject;

    /// <summary>Lower-case hex SHA-256 of the PDF bytes.</summary>
    public static string Sha256(byte[] pdf) => Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(pdf));

    /// <remarks>
    /// The sheet job keeps <c>job.pdf</c> as size+hash metadata. The bridge body instead
    /// carries the PDF bytes and the hash computed from them.
    /// </remarks>
    public static JsonObject BridgeBody(JsonObject job, byte[] pdf)
    {
        // Works on a clone, so the caller's job still holds the `pdf` size-and-hash metadata.
        var body = (JsonObject)job.DeepClone();
        body.Remove("pdf");
        body["pdfBase64"] = Convert.ToBase64String(pdf);
        body["sha256"] = Sha256(pdf);
        return body;
    }

    /// <summary>
    /// Decides the route of a sheet document: a bridge job for `role`/`device` printers, otherwise
    /// `ask` or the browser. <c>null</c> when the resolved document is not a known sheet.
    /// </summary>
    public static JsonObject? Job(
        JsonObject resolved, string deviceId, int press, string objectId,
        long pdfBytes, string sha256, Catalog? cat = null)
    {
        var c = cat ?? Cat;
        // Returns null unless the resolved document is on sheet paper with an `effective` object.
        if (PosPrintDocs.StrOf(resolved["paper"]) != "sheet" || resolved["effective"] is not JsonObject eff) return null;
        var sheetConfig = eff["sheet"] as JsonObject ?? new JsonObject();
        var printer = sheetConfig["printer"] as JsonObject;
        var mode = PosPrintDocs.StrOf(printer?["mode"]) ?? "browser";
        // Copies default to 1, and a fractional value is truncated by the cast.
        var copies = (int)(PosPrintDocs.NumOf(eff["copies"]) ?? 1);
        var kind = PosPrintDocs.StrOf(resolved["sheetKind"]);
        // A `sheetKind` that is missing or absent from the catalog also gives null, even on sheet
        // paper.
        if (kind is null || !c.Docs.TryGetValue(kind, out var doc)) return null;
        // Any mode other than `role` or `device`, including none, routes locally: `ask` stays
        // `ask` and everything else becomes `browser`.
        if (mode != "role" && mode != "device") return new JsonObject { ["route"] = mode == "ask" ? "ask" : "browser", ["copies"] = copies };
        // The size limit applies only to bridge routes; with the default limit a 5,000,000-byte
        // PDF goes to the browser with reason `too_large`.
        if (pdfBytes > c.PdfBytes) return new JsonObject { ["route"] = "browser", ["reason"] = "too_large", ["copies"] = copies };
        // The operation id has the form `sheet:{kind}:{objectId}:{deviceId}:{press}`, so a
        // different press number gives a distinct id for the same document and device.
        var j = new JsonObject
        {
            ["type"] = "sheet", ["opId"] = $"sheet:{kind}:{objectId}:{deviceId}:{press}", ["kind"] = kind,
        };
        // Size and orientation set in the sheet group win; otherwise the catalog doc's values are
        // used, and the key is omitted when neither exists.
        if ((sheetConfig["size"] ?? doc["size"]) is { } size) j["size"] = size.DeepClone();
        if ((sheetConfig["orientation"] ?? doc["orientation"]) is { } orientation) j["orientation"] = orientation.DeepClone();
        j["copies"] = copies;
        // Device mode copies whichever target ids the printer config has; role mode always targets
        // `office_printer`.
        if (mode == "device")
        {
            if (printer?["deviceId"] is { } did) j["deviceId"] = did.DeepClone();
            if (printer?["bridgeId"] is { } bridge) j["bridgeId"] = bridge.DeepClone();
        }
        else j["role"] = "office_printer";
        // The job carries only the byte count and hash; `BridgeBody` adds the actual bytes when
        // sending.
        j["pdf"] = new JsonObject { ["bytes"] = pdfBytes, ["sha256"] = sha256 };
        return new JsonObject { ["route"] = "bridge", ["job"] = j };
    }

    /// <summary>The result of printing a sheet document.</summary>
    public sealed record SheetOutcome(string Outcome, string? Code = null)
    {
        /// <summary>
        /// The outcome text is the whole state; `Browser` marks the failure codes after which the
        /// PDF may still be printed another way.
        /// </summary>
        public bool Printed => Outcome == "printed";
        public bool Queued => Outcome == "queued";
        // Failures after which the document may still be printed another way.
        public bool Browser => Outcome == "failed" && Code is "no_printer" or "paper_size" or "too_large" or "bad_sheet" or "bad_pdf" or "sha256_mismatch" or "unreachable";
    }

    // Bridge reply → outcome: an explicit `outcome` in the body wins, then the HTTP status.

    public static SheetOutcome OutcomeOf(int? status, JsonNode? body)
    {
        // `detail` takes the first string among `code`, `error` and `reason`.
        var b = body as JsonObject;
        var code = PosPrintDocs.StrOf(b?["outcome"]);
        var detail = PosPrintDocs.StrOf(b?["code"]) ?? PosPrintDocs.StrOf(b?["error"]) ?? PosPrintDocs.StrOf(b?["reason"]);
        // A null status means no reply arrived, so the body is ignored and the result is
        // `unreachable`.
        if (status is null) return new("failed", "unreachable");
        // An explicit outcome wins over the status; a `failed` outcome without detail gets the
        // code `failed`.
        if (code is "printed" or "queued" or "failed")
            return new(code, code == "failed" ? detail ?? "failed" : detail);
        // Without an explicit outcome: 200 is printed, 202 is queued, 404 is `no_printer` unless
        // the body gives a detail, and anything else fails with the detail or `failed`.
        return status.Value switch
        {
            200 => new("printed"),
            202 => new("queued", detail),
            _ => new("failed", detail ?? (status.Value == 404 ? "no_printer" : "failed")),
        };
    }

    /// <summary>
    /// Requests the PDF, decides the route with `Job`, tries the bridge for bridge routes, and uses
    /// the system print for non-bridge routes and for bridge failures that allow another way.
    /// </summary>
    public static async Task<SheetOutcome> PrintAsync(
        JsonObject resolved, string deviceId, int press, string objectId,
        Func<CancellationToken, Task<byte[]?>> requestPdf,
        Func<JsonObject, CancellationToken, Task<(int, JsonNode?)?>> bridgeSheet,
        Func<byte[], string, int, CancellationToken, Task<bool>> systemPrint,
        CancellationToken ct = default)
    {
        var pdf = await requestPdf(ct).ConfigureAwait(false);
        // A null or empty PDF ends here as `no_pdf` before any route is decided.
        if (pdf is null || pdf.Length <= 0) return new("failed", "no_pdf");
        // The size and hash come from the bytes just received, and `Job` uses the shared catalog.
        var decided = Job(resolved, deviceId, press, objectId, pdf.Length, Sha256(pdf));
        if (decided is null) return new("failed", "not_sheet");
        // Local routes carry `copies` at the top level and bridge routes inside `job`, so both
        // places are tried before the default of 1.
        var copies = (int)(PosPrintDocs.NumOf(decided["copies"]) ?? PosPrintDocs.NumOf(decided["job"]?["copies"]) ?? 1);
        var kind = PosPrintDocs.StrOf(resolved["sheetKind"]) ?? "sheet";
        if (PosPrintDocs.StrOf(decided["route"]) == "bridge" && decided["job"] is JsonObject job)
        {
            var reply = await bridgeSheet(BridgeBody(job, pdf), ct).ConfigureAwait(false);
            // A null reply means the bridge call failed, which `OutcomeOf` maps to `unreachable`.
            var first = OutcomeOf(reply?.Item1, reply?.Item2);
            // Only failures that allow another way fall back to the system print.
            if (!first.Browser) return first;
        }
        // Reached for `ask`, `browser` and `too_large` routes too; the result is `printed` or
        // `failed`, both with code `system`.
        return await systemPrint(pdf, kind, copies, ct).ConfigureAwait(false) ? new("printed", "system") : new("failed", "system");
    }

    // ------------------------ payload ---------------------------------------

    private static string TextFor(JsonObject eff, string part, string? channel)
    {
        // The channel's text wins only when it is a string; otherwise the base text is used, and a
        // missing base gives an empty string.
        if (channel is not null && (eff["byChannel"] as JsonObject)?[channel] is JsonObject ch && PosPrintDocs.StrOf(ch[part]) is { } s) return s;
        return PosPrintDocs.StrOf(eff[part]) ?? "";
    }

    /// <summary>
    /// Sheet settings for rendering the PDF: the layout from the effective sheet, header and footer for
    /// <paramref name="channel"/> (falling back to the base texts), the expanded codes and the blocks.
    /// <paramref name="vars" /> supplies the values of the codes.
    /// </summary>
    public static JsonObject SettingsOf(JsonObject resolved, string? channel = null, PrintCodeVars? vars = null)
    {
        // Builds renderer settings from a resolved result; a tape result with no `effective`
        // yields header and footer as empty strings and empty blocks.
        var eff = resolved["effective"] as JsonObject ?? new JsonObject();
        var sheet = eff["sheet"] as JsonObject ?? new JsonObject();
        var s = new JsonObject();
        foreach (var k in new[] { "size", "orientation", "margins" }) if (sheet[k] is { } v) s[k] = v.DeepClone();
        // `baseFontSize` is set only when the font size name is found in the catalog's
        // `sheet.font` table and has a numeric `pt`.
        if (PosPrintDocs.StrOf((eff["font"] as JsonObject)?["size"]) is { } fn && (Cat.Sheet["font"] as JsonObject)?[fn] is JsonObject gt && PosPrintDocs.NumOf(gt["pt"]) is { } baseFontSize)
            s["baseFontSize"] = baseFontSize;
        // Logo and requisites are passed only as booleans; other value types are left out.
        foreach (var k in new[] { "logo", "requisites" }) if (PosPrintDocs.BoolOf(sheet[k]) is { } v) s[k] = v;
        if (sheet["columns"] is JsonArray cols) s["columns"] = cols.DeepClone();
        s["header"] = TextFor(eff, "header", channel);
        s["footer"] = TextFor(eff, "footer", channel);
        // Markup is written only when true, so false and missing look the same to the renderer.
        if (PosPrintDocs.BoolOf(eff["markup"]) is true) s["markup"] = true;
        // Codes are expanded here, top ones before bottom ones.
        var codes = new JsonArray();
        // All top codes come before all bottom codes, each group keeping sanitized order; codes
        // `ExpandCode` cannot expand are skipped, and without `vars` empty values are used.
        var sanitized = PosPrintDocsV2.SanitizeCodes(eff["codes"]) ?? [];
        foreach (var place in new[] { "top", "bottom" })
            foreach (var c in sanitized.Where(c => c.Place == place))
                if (PosPrintDocsV2.ExpandCode(c, vars ?? new PrintCodeVars()) is { } e)
                {
                    var obj = new JsonObject { ["place"] = place, ["kind"] = e.Kind, ["data"] = e.Data };
                    if (e.Caption is not null) obj["caption"] = e.Caption; codes.Add(obj);
                }
        if (codes.Count > 0) s["codes"] = codes;
        // Blocks are always present, empty when the effective settings have none.
        s["blocks"] = (eff["blocks"] as JsonObject)?.DeepClone() ?? new JsonObject();
        return s;
    }

    /// <summary>
    /// Image assets for the PDF: stamp and signature from the stored sheet images that pass the checks,
    /// and the logo from a PNG unless the sheet turns the logo off.
    /// </summary>
    public static JsonObject AssetsOf(JsonObject resolved, JsonObject? file, string? logoPng)
    {
        // Collects stamp, signature and logo images for the renderer; a missing asset is simply
        // left out.
        var assets = new JsonObject();
        var sheet = (resolved["effective"] as JsonObject)?["sheet"] as JsonObject ?? new JsonObject();
        var images = (file?["printDocs"] as JsonObject)?["sheetImages"] as JsonObject;
        // Checked against the shared catalog's limits, since no catalog is passed here.
        var ready = SheetImageIds(images);
        foreach (var k in new[] { "stamp", "signature" })
        {
            var visual = PosPrintDocs.StrOf(sheet[k]);
            // The stamp or signature must name an image that passed `SheetImageIds`; its data is
            // sent without the data-URL prefix.
            if (visual is not null && visual != "none" && ready.Contains(visual) && images?[visual] is JsonObject o)
                assets[k] = new JsonObject
                {
                    ["mime"] = o["mime"]?.DeepClone(), ["data"] = DataUrlRx().Replace(PosPrintDocs.StrOf(o["data"]) ?? "", ""),
                    ["width"] = o["width"]?.DeepClone(), ["height"] = o["height"]?.DeepClone(),
                };
        }
        // The logo is dropped only when the sheet sets `logo` to false; a missing or non-boolean
        // value still includes it.
        if (PosPrintDocs.BoolOf(sheet["logo"]) is not false && !string.IsNullOrEmpty(logoPng))
        {
            // A PNG data-URL prefix is stripped, and bare base64 is used as given.
            var logo = logoPng.StartsWith("data:image/png;base64,", StringComparison.Ordinal) ? logoPng["data:image/png;base64,".Length..] : logoPng;
            // A logo whose header cannot be read as PNG is left out.
            if (PngSize(logo) is { } logoSize)
                assets["logo"] = new JsonObject
                {
                    ["mime"] = "image/png", ["data"] = logo, ["width"] = logoSize.W, ["height"] = logoSize.H,
                };
        }
        return assets;
    }

    /// <summary>Reads the size from the PNG header body, without decoding</summary>
    public static (int W, int H)? PngSize(string b64)
    {
        try
        {
            // The first 44 base64 characters decode to 33 bytes, enough for the signature and the
            // width and height fields; shorter input is padded, and input that still fails to
            // decode throws `FormatException`, giving null.
            var head = Convert.FromBase64String(b64[..Math.Min(b64.Length, 44)].PadRight(44, '=')[..44]);
            // Reads a big-endian 32-bit value at the given offset, as PNG stores width and height.
            int U32(int o) => head[o] << 24 | head[o + 1] << 16 | head[o + 2] << 8 | head[o + 3];
            // Checks three signature bytes and a minimum length of 24 bytes before reading the
            // width at offset 16 and the height at offset 20.
            if (head.Length < 24 || head[1] != 80 || head[2] != 78 || head[3] != 71) return null;
            var w = U32(16); var h = U32(20);
            return w > 0 && h > 0 ? (w, h) : null;
        }
        catch (FormatException) { return null; }
    }

    /// <summary>
    /// Snapshot of a receipt for the sheet renderer. Amounts are absolute values in minor units;
    /// <paramref name="currency"/> is used when the receipt has no currency of its own.
    /// </summary>
    public static JsonObject SnapshotOf(Receipt rc, string sheetKind, string currency)
    {
        // A blank receipt currency falls back to the caller's currency, and that one currency is
        // used for every amount below.
        var cur = string.IsNullOrWhiteSpace(rc.Currency) ? currency : rc.Currency;
        // Every amount passes through `Math.Abs` before conversion, so a refund line of -12.5 is
        // converted as 12.5 in minor units.
        long M(double v) => BillMoney.ToMinor(Math.Abs(v), cur);
        var lines = new JsonArray();
        foreach (var it in rc.Items)
        {
            // Quantity is also made positive, so refunds show the same quantities as sales.
            var line = new JsonObject { ["name"] = it.Name, ["qty"] = Math.Abs(it.Qty), ["totalMinor"] = M(it.LineTotal) };
            if (!string.IsNullOrWhiteSpace(it.Options)) line["options"] = it.Options;
            lines.Add(line);
        }
        var obj = new JsonObject
        {
            ["kind"] = sheetKind, ["objectId"] = rc.Id,
            ["number"] = rc.Number.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["issuedAt"] = rc.IssuedAt, ["currency"] = cur, ["lines"] = lines,
        };
        var d = rc.Discount;
        // Discount appears only when positive, while fee and tip appear for any non-zero value,
        // converted as absolute amounts.
        if (d is not null && d.Amount > 0) obj["discountMinor"] = M(d.Amount);
        if (rc.ServiceFee != 0d) obj["serviceFeeMinor"] = M(rc.ServiceFee);
        if (rc.Tip != 0d) obj["tipMinor"] = M(rc.Tip);
        obj["totalMinor"] = M(rc.Total);
        var pays = new JsonArray();
        // Listed payments win; without any, a set `PayMethod` yields one payment for the whole
        // total.
        if (rc.Payments.Count > 0)
            foreach (var p in rc.Payments)
                pays.Add(new JsonObject { ["method"] = Method(p.Mode), ["amountMinor"] = M(p.Amount) });
        else if (!string.IsNullOrEmpty(rc.PayMethod))
            pays.Add(new JsonObject { ["method"] = Method(rc.PayMethod), ["amountMinor"] = M(rc.Total) });
        if (pays.Count > 0) obj["payments"] = pays;
        // Change appears only when present and positive.
        if (rc.Change is { } change && change > 0) obj["changeMinor"] = M(change);
        if (!string.IsNullOrEmpty(rc.OrderNumber)) obj["orderRef"] = rc.OrderNumber;
        // The reason is included only for refund receipts.
        if (rc.Type == "refund" && !string.IsNullOrEmpty(rc.Reason)) obj["reason"] = rc.Reason;
        return obj;

        // Method names outside the known set collapse to `other`, and both gift card spellings map
        // to `giftcard`.
        static string Method(string g) => g switch
        {
            "cash" => "cash", "card" => "card", "giftcard" or "gift_card" => "giftcard",
            "debt" => "debt", _ => "other",
        };
    }

    /// <summary>The request body for rendering a sheet document as PDF.</summary>
    public static JsonObject PdfRequest(
        string userId, string locationId, JsonObject snapshot, JsonObject settings, string? language = null,
        JsonObject? assets = null)
    {
        // Snapshot and settings are deep-cloned so the caller's objects stay usable and
        // unattached.
        var j = new JsonObject
        {
            ["userId"] = userId, ["locationId"] = locationId, ["action"] = "pdf",
            ["snapshot"] = snapshot.DeepClone(), ["settings"] = settings.DeepClone(),
        };
        if (!string.IsNullOrEmpty(language)) j["language"] = language;
        // An empty or null assets object is left out of the request entirely.
        if (assets is { Count: > 0 }) j["assets"] = assets.DeepClone();
        return j;
    }

    /// <summary>
    /// The PDF bytes of a render reply `{ pdfBase64 }`; an empty/invalid response is `null`.
    /// </summary>
    public static byte[]? PdfOf(JsonNode? reply)
    {
        // A missing, non-string or empty `pdfBase64` gives null, as does text that fails to decode
        // as base64.
        var b64 = PosPrintDocs.StrOf((reply as JsonObject)?["pdfBase64"]);
        if (b64 is null || b64.Length <= 0) return null;
        try { return Convert.FromBase64String(b64); }
        catch (FormatException) { return null; }
    }
}
