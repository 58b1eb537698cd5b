/*
 * Resolves the effective print settings for one document kind. It starts with a Builder filled
 * from the catalog defaults, then passes it to Apply for each level in a fixed order: legacy
 * appearance fields, point, workspace, device and one-time. Each Apply call gets a level label,
 * and the Prov map uses these labels to record where a setting came from. Resolve turns the
 * finished Builder into an immutable PrintDocEffective and returns it with that map. FileOf,
 * Texts, Image and Overrides build the same file shape from saved settings, or read the resolved
 * result and the file.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Orders.Bill;
using Garvora.Pos.Catalog;

namespace Garvora.Pos.Print;

/// <summary>
/// Свёртка настроек печатных документов по иерархии: карта по умолчанию из каталога → прежние параметры
/// из формы <c>appearance</c> → документ точки → рабочее место → устройство → разовый порядок.
/// </summary>
public static partial class PosPrintDocResolver
{
    /// <summary>
    /// This is an expression-bodied property, so it reads PosPrintDocCatalog.Current again on every
    /// access rather than caching one catalog.
    /// </summary>
    private static PosPrintDocCatalog C => PosPrintDocCatalog.Current;

    /// <summary>Изменяемое накопление эффективных настроек вида при свёртке иерархии.</summary>
    private sealed class Builder
    {
        public bool Enabled;
        public int Copies;
        public int? FeedBottom;
        /// <summary>
        /// Null means no level supplied per-part font values; Resolve then leaves Font.Parts null
        /// instead of giving an empty list.
        /// </summary>
        public List<KeyValuePair<string, string>>? Parts;
        public PrintDocPrinter Printer = PrintDocPrinter.Role;
        public string Size = "normal", Items = "normal", Face = "a";
        public int Rotate;
        public string Header = "", Footer = "";
        /// <summary>
        /// ByChannel is paired with ChannelOrder because dictionary enumeration order is not
        /// something to rely on; Resolve rebuilds the channel texts in ChannelOrder.
        /// </summary>
        public readonly Dictionary<string, (string H, string F)> ByChannel = new(StringComparer.Ordinal);
        public readonly List<string> ChannelOrder = new();
        public string Top = "none", Bottom = "none";
        public string Primary = "location", Second = "none";
        public readonly Dictionary<string, bool> Blocks = new(StringComparer.Ordinal);
        public List<string> Auto = new();
        public PrintDocsPaper? Paper;
        public PrintDocKitchen? Kitchen;
        /// <summary>
        /// Maps keys such as "font.size" or "blocks.&lt;id&gt;" to a level label; CatalogBase seeds
        /// every listed key with "catalog".
        /// </summary>
        public readonly Dictionary<string, string> Prov = new(StringComparer.Ordinal);
        public PrintDocV2Settings V2 = PrintDocV2Settings.Empty;
        public IReadOnlySet<string> V2Caps = new HashSet<string>();

        /// <summary>
        /// A channel not seen before starts as (null, null) and is appended to ChannelOrder only
        /// once. Part "header" replaces the header, and any other part replaces the footer. For
        /// example, ("x","header","A") then ("x","footer","B") gives ("A","B") with ChannelOrder
        /// ["x"].
        /// </summary>
        public void SetChannel(string ch, string part, string value)
        {
            if (!ByChannel.TryGetValue(ch, out var cur))
            {
                cur = (null, null);
                ChannelOrder.Add(ch);
            }
            ByChannel[ch] = part == "header" ? (value, cur.F) : (cur.H, value);
        }
    }

    /// <summary>
    /// Reads the catalog Defaults JSON. Any value that is missing or has the wrong JSON shape falls
    /// back to a literal: enabled true, role printer, 1 copy, rotate 0, font normal/normal/a, no
    /// images, and language location/none.
    /// </summary>
    private static Builder CatalogBase(PrintDocDef def)
    {
        var defaults = C.Defaults;
        var font = defaults["font"] as JsonObject;
        var images = defaults["images"] as JsonObject;
        var lang = defaults["lang"] as JsonObject;
        var base_ = new Builder
        {
            Enabled = PosPrintDocs.BoolOf(defaults["enabled"]) ?? true,
            Printer = defaults["printer"] is JsonObject pr && PosPrintDocs.StrOf(pr["mode"]) is { } mode
                ? new PrintDocPrinter(mode)
                : PrintDocPrinter.Role,
            Copies = (int)(PosPrintDocs.NumOf(defaults["copies"]) ?? 1),
            Size = PosPrintDocs.StrOf(font?["size"]) ?? "normal",
            Items = PosPrintDocs.StrOf(font?["items"]) ?? "normal",
            Face = PosPrintDocs.StrOf(font?["face"]) ?? "a",
            Rotate = (int)(PosPrintDocs.NumOf(defaults["rotate"]) ?? 0),
            Header = PosPrintDocs.StrOf(defaults["header"]) ?? "",
            Footer = PosPrintDocs.StrOf(defaults["footer"]) ?? "",
            Top = PosPrintDocs.StrOf(images?["top"]) ?? "none",
            Bottom = PosPrintDocs.StrOf(images?["bottom"]) ?? "none",
            Primary = PosPrintDocs.StrOf(lang?["primary"]) ?? "location",
            Second = PosPrintDocs.StrOf(lang?["second"]) ?? "none",
            Auto = defaults["auto"] is JsonObject a && a["on"] is JsonArray arr
                ? new List<string>(arr.Select(PosPrintDocs.StrOf).OfType<string>())
                : new List<string>(),
        };
        // Block defaults come from the kind definition rather than from Defaults; if the same id
        // appears twice, the later one wins.
        foreach (var b in def.Blocks) base_.Blocks[b.Id] = b.Default;
        base_.V2Caps = C.V2.Def(def.Kind).Caps;
        // провенанс: каждый ключ базы = catalog
        foreach (var k in new[] { "enabled", "printer", "copies", "rotate", "header", "footer", "auto" })
            base_.Prov[k] = "catalog";
        foreach (var k in new[] { "size", "items", "face" })
            base_.Prov["font." + k] = "catalog";
        foreach (var k in new[] { "top", "bottom" })
            base_.Prov["images." + k] = "catalog";
        foreach (var k in new[] { "primary", "second" })
            base_.Prov["lang." + k] = "catalog";
        foreach (var b in def.Blocks)
            base_.Prov["blocks." + b.Id] = "catalog";
        return base_;
    }

    /// <summary>Перенос прежних параметров из формы <c>appearance</c> в настройки вида: <c>header</c>/<c>footer</c>/
    /// <c>byChannel</c>, логотип, второй язык чека и блоки, помеченные в каталоге ссылкой на старое поле.
    /// Переносится только то, что каталог вида отмечает как наследуемое.</summary>
    public static PrintDocSettings Legacy(string kind, JsonNode? appearance)
    {
        var def = C.Def(kind);
        // An unknown kind, or an appearance that is not a JSON object, yields empty settings, so
        // the "legacy" level adds nothing.
        if (def is null || appearance is not JsonObject ap) return PrintDocSettings.Empty;
        var opt = PrintDocSettings.Empty;
        var legacy = def.Legacy;
        // The appearance is re-serialized and parsed by the branding parser only when the catalog
        // marks a branding key or "images.top" as inherited.
        var legacyBrand = legacy.ContainsKey("header") || legacy.ContainsKey("footer") || legacy.ContainsKey("byChannel");
        var legacyItems = legacy.ContainsKey("images.top");
        if (legacyBrand || legacyItems)
        {
            var brand = ReceiptBrandingParser.ParseAppearance(ap.ToJsonString());
            if (legacyBrand)
            {
                if (brand.Header is { Length: > 0 } h && legacy.ContainsKey("header")) opt = opt with { Header = h };
                if (brand.Footer is { Length: > 0 } fo && legacy.ContainsKey("footer")) opt = opt with { Footer = fo };
                // Channels come out in ReceiptBrandingParser.Channels order, and only those
                // present in the parsed map are included.
                if (brand.ByChannel is { Count: > 0 } bc && legacy.ContainsKey("byChannel")) opt = opt with
                {
                    ByChannel = ReceiptBrandingParser.Channels.Where(bc.ContainsKey).Select(ch =>
                        new KeyValuePair<string, PrintDocTextBlock>(ch, new PrintDocTextBlock(bc[ch].Header, bc[ch].Footer))).ToList(),
                };
            }
            if (legacyItems && brand.LogoPng is not null) opt = opt with { Images = new PrintDocImageRefs("logo") };
        }
        // Only the second language is set; primary stays null. The value is taken only if it
        // matches LangRx.
        if (legacy.ContainsKey("lang.second") && PosPrintDocs.StrOf(ap["receiptSecondLanguage"]) is { } lang
            && PosPrintDocs.LangRx().IsMatch(lang)) opt = opt with { Lang = new PrintDocLang(null, lang) };
        var blocks = new List<KeyValuePair<string, bool>>();
        foreach (var b in def.Blocks)
        {
            var path = b.Legacy;
            if (path is null) continue;
            void Add() => blocks.Add(new KeyValuePair<string, bool>(b.Id, true));
            // For footer-code paths, the text between '|' and the next ')' is a document filter.
            // For example, "appearance.receiptFooterCode(x|receipt)" gives docs "receipt". The
            // block turns on when the sanitized code has no Docs, "both", or a matching value.
            // Without '|', docs stays null, so only the first two cases match.
            if (path.StartsWith("appearance.receiptFooterCode", StringComparison.Ordinal))
            {
                var code = ReceiptFooterCodes.Sanitize(ap["receiptFooterCode"]);
                var p = path.IndexOf('|');
                var p2 = p < 0 ? -1 : path.IndexOf(')', p);
                string? docs = p < 0 || p2 <= p ? null : path[(p + 1)..p2];
                if (code is not null && (string.IsNullOrEmpty(code.Docs) || code.Docs == "both" || code.Docs == docs)) Add();
                continue;
            }
            if (!path.StartsWith("appearance.", StringComparison.Ordinal)) continue;
            // path[11..] drops the 11-character "appearance." prefix to get the key. Only a JSON
            // true adds the block, so legacy can switch blocks on but never off.
            if (ap[path[11..]] is JsonValue v && v.GetValueKind() == JsonValueKind.True) Add();
        }
        // Blocks stays unset when nothing matched, which keeps the legacy settings free of an
        // empty block list.
        return blocks.Count > 0 ? opt with { Blocks = blocks } : opt;
    }

    /// <summary>
    /// Свернуть иерархию в вид страницы и применить контекст (точка → рабочее место → устройство → разовый порядок).
    /// Область v2 попадает в результат, только если она непуста или задана кухонная часть.
    /// </summary>
    public static PrintDocResolved Resolve(string kind, JsonObject? file, PrintDocResolveContext? ctx = null)
    {
        var def = C.Def(kind);
        // A kind missing from the catalog returns null before any level is read.
        if (def is null) return null;
        ctx ??= new PrintDocResolveContext();
        var file_ = file ?? new JsonObject();
        var e = CatalogBase(def);

        // прежние параметры оформления, затем уровни иерархии по приоритету
        Apply(def, e, Legacy(kind, ctx.Appearance ?? file_["appearance"]), "legacy");

        // When printDocs does not sanitize to a section, the point, workspace and device levels
        // are all skipped, but the one-time order still applies.
        var section = PosPrintDocs.Sanitize(file_["printDocs"]);
        if (section is not null)
        {
            Apply(def, e, section.Docs.GetValueOrDefault(kind), "point");
            // The workspace level applies only if the id is also a key of the file's "workspaces"
            // object. FileOf fills that object from the saved workspace keys.
            if (ctx.WorkspaceId is { Length: > 0 } ws && file_["workspaces"] is JsonObject on && on[ws] is JsonObject
                && section.ByWorkspace.TryGetValue(ws, out var wsDocs))
                Apply(def, e, wsDocs.GetValueOrDefault(kind), "workspace");
            if (ctx.DeviceId is { Length: > 0 } dv && section.ByDevice.TryGetValue(dv, out var dvb))
            {
                Apply(def, e, dvb.Docs.GetValueOrDefault(kind), "device");
                // Device paper replaces the paper directly, and no provenance entry is written for
                // it here.
                if (dvb.Paper is not null) e.Paper = dvb.Paper;
            }
        }
        // разовый порядок из диалога печати
        if (ctx.OneTime is { } ot) Apply(def, e, PosPrintDocs.SanitizeSettings(kind, ot), "oneTime");

        var textsByChannel = new Dictionary<string, PrintDocTextBlock>(StringComparer.Ordinal);
        // The per-channel texts are rebuilt in first-seen channel order.
        foreach (var ch in e.ChannelOrder) textsByChannel[ch] = new PrintDocTextBlock(e.ByChannel[ch].H, e.ByChannel[ch].F);

        var eff = new PrintDocEffective(
            Kind: kind,
            Enabled: e.Enabled,
            Printer: e.Printer,
            Copies: e.Copies,
            Font: new PrintDocFont(e.Size, e.Items, e.Face)
            {
                Parts = e.Parts is null ? null
                    : PrintDocFont.PartNames.Where(p => e.Parts!.Any(x => x.Key == p))
                        .Select(p => e.Parts!.First(x => x.Key == p)).ToList(),
            },
            Rotate: e.Rotate,
            Header: e.Header,
            Footer: e.Footer,
            ByChannel: textsByChannel,
            Images: new PrintDocImageRefs(e.Top, e.Bottom),
            Lang: new PrintDocLang(e.Primary, e.Second),
            Blocks: e.Blocks,
            AutoOn: e.Auto,
            Paper: e.Paper,
            FeedBottom: e.FeedBottom,
            // v2-области: только осмысленные — иначе у эффективной настройки их нет вообще
            V2: !e.V2.IsEmpty || e.Kitchen is not null ? e.V2 with { Kitchen = e.Kitchen } : null);
        return new PrintDocResolved(eff, e.Prov);
    }

    /// <summary>Удобная перегрузка: файл собирается из сохранённых настроек.</summary>
    public static PrintDocResolved Resolve(string kind, PosViewSettings settings,
        string? workspaceId, string? deviceId, JsonObject? oneTime = null)
        => Resolve(kind, FileOf(settings), new PrintDocResolveContext(workspaceId, deviceId, oneTime));

    /// <summary>Удобства для редактора (экран/набор): собрать статический файл из сохранённых настроек.</summary>
    public static JsonObject FileOf(PosViewSettings settings)
    {
        var f = new JsonObject();
        // An appearance that is blank or malformed is left out, because Parse returns null for
        // both.
        if (Parse(settings.AppearanceJson) is JsonObject ap) f["appearance"] = ap;
        if (!string.IsNullOrEmpty(settings.PrintDocsWorkspaceKeys))
        {
            var ws = new JsonObject();
            // Keys are newline-separated and empty segments are skipped. Each key becomes an empty
            // object, which is enough for Resolve's workspace presence check.
            foreach (var k in settings.PrintDocsWorkspaceKeys!.Split('\n'))
                if (k.Length > 0) ws[k] = new JsonObject();
            f["workspaces"] = ws;
        }
        // printDocs is stored as whatever JSON node parsed, not only objects; shape checks are
        // left to PosPrintDocs.Sanitize.
        if (Parse(settings.PrintDocsJson) is { } pd) f["printDocs"] = pd;
        return f;
    }

    private static JsonNode? Parse(string? json)
    {
        // Blank input and input that throws JsonException both give null instead of an error.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonNode.Parse(json); }
        catch (JsonException) { return null; }
    }

    // ---------------- тексты / изображения ----------------

    /// <summary>Заголовок и итог вида страницы для требуемого канала: точечная область канала, иначе общая.</summary>
    public static (IReadOnlyList<string> Header, IReadOnlyList<string> Footer) Texts(PrintDocEffective eff, string? channel)
    {
        // The header and footer fall back separately. A channel block with a null header and
        // footer "X" gives the general header with footer "X". A missing channel uses both general
        // texts.
        PrintDocTextBlock? b = channel is not null && eff.ByChannel.TryGetValue(channel, out var v) ? v : null;
        return (Lines(b?.Header ?? eff.Header), Lines(b?.Footer ?? eff.Footer));
    }

    /// <summary>Картинка по ссылке: «logo» — логотип из оформления (<c>LogoPng</c> — это base64-строка),
    /// иначе — из изображений секции <c>printDocs</c>.</summary>
    public static PrintDocImage? Image(string? reference, JsonObject? file, JsonObject? appearance = null)
    {
        // Null, empty and "none" references all mean no image.
        if (string.IsNullOrEmpty(reference) || reference == "none") return null;
        var f = file ?? new JsonObject();
        if (reference == "logo")
        {
            var ap = appearance ?? f["appearance"] as JsonObject;
            // The logo needs a receiptLogo object. Its size comes from the rounded "w" and "h"
            // values, while the bytes come from the branding parser.
            if (ap?["receiptLogo"] is not JsonObject lg) return null;
            var parsed = ReceiptBrandingParser.ParseAppearance(ap!.ToJsonString());
            if (parsed.LogoPng is not { } bytes) return null;
            return new PrintDocImage(bytes, (int)PosPrintDocs.JsRound(PosPrintDocs.JsNumber(lg["w"])),
                (int)PosPrintDocs.JsRound(PosPrintDocs.JsNumber(lg["h"])));
        }

        // Other references are looked up in the sanitized printDocs images; an unknown name gives
        // null.
        return PosPrintDocs.Sanitize(f["printDocs"]) is { } sec ? sec.Images.GetValueOrDefault(reference) : null;
    }

    /// <summary>
    /// An empty string gives no lines. "a\nb" gives ["a","b"], and a trailing "\n" leaves a
    /// trailing empty line.
    /// </summary>
    internal static IReadOnlyList<string> Lines(string s)
        => s.Length == 0 ? Array.Empty<string>() : s.Split('\n');

    // ---------------- провенанс ----------------

    /// <summary>Уровни иерархии, на которых для вида заданы непустые переопределения.</summary>
    public static IReadOnlyList<PrintDocLevel> Overrides(string kind, JsonObject? file,
        string? workspaceId = null, string? deviceId = null)
    {
        // Levels are listed in the order Point, Workspace, Device. Unlike Resolve, the workspace
        // check does not need a matching "workspaces" key, and legacy and one-time settings are
        // never reported.
        var section = PosPrintDocs.Sanitize(file?["printDocs"]);
        if (section is null) return Array.Empty<PrintDocLevel>();
        var list = new List<PrintDocLevel>();
        if (Has(section.Docs.GetValueOrDefault(kind))) list.Add(PrintDocLevel.Point);
        if (workspaceId is { Length: > 0 } ws
            && section.ByWorkspace.TryGetValue(ws, out var wsDocs) && Has(wsDocs.GetValueOrDefault(kind)))
            list.Add(PrintDocLevel.Workspace);
        if (deviceId is { Length: > 0 } dv && section.ByDevice.TryGetValue(dv, out var dvb) && Has(dvb.Docs.GetValueOrDefault(kind)))
            list.Add(PrintDocLevel.Device);
        return list;
    }

    /// <summary>
    /// Counts as an override only when settings exist and are not empty.
    /// </summary>
    internal static bool Has(PrintDocSettings? s) => s is not null && !s.IsEmpty;
}
