/*
 * Builds a fixed, typed view of a print-docs JSON root, reading limits, enum lists, paper texts,
 * code settings and a markup rule from its "v2" object, plus one capability and block definition
 * per document kind from its "docs" array. Any missing or wrongly typed section is replaced by an
 * empty JSON object or array, so every value falls back to a default instead of throwing. Most
 * properties are computed once in the constructor, while Enum and PaperText read the stored
 * objects on every call.
 */
using System.Text.Json.Nodes;

namespace Garvora.Pos.Print;

/// <summary>
/// Default holds whatever PosPrintDocs.BoolOf returns for the block's "default" entry, so null is a
/// possible value.
/// </summary>
public sealed record PrintDocV2BlockDef(string Id, bool? Default);

public sealed record PrintDocV2Def(IReadOnlySet<string> Caps, IReadOnlyList<PrintDocV2BlockDef> Blocks)
{
    /// <summary>
    /// Shared by kinds whose doc has no "v2" object and by kinds that are not listed at all, so Def
    /// cannot tell these two cases apart.
    /// </summary>
    public static readonly PrintDocV2Def Empty = new(new HashSet<string>(), Array.Empty<PrintDocV2BlockDef>());
}

/// <summary>Typed view of print-docs.json v2 (enums, limits, per-document capabilities).</summary>
public sealed class PrintDocsV2Catalog
{
    private readonly JsonObject _v2;
    private readonly JsonObject _enums;
    private readonly JsonObject _limits;
    private readonly JsonObject _paperTexts;
    private readonly Dictionary<string, PrintDocV2Def> _docs = new(StringComparer.Ordinal);

    public PrintDocsV2Catalog(JsonObject root)
    {
        // A missing or non-object "v2" becomes an empty object, so every lookup below yields
        // defaults or empty lists.
        var v2 = root["v2"] as JsonObject ?? new JsonObject();
        _v2 = v2;

        var enums = v2["enums"] as JsonObject ?? new JsonObject();
        _enums = enums;

        var limits = v2["limits"] as JsonObject ?? new JsonObject();
        _limits = limits;

        var paperTexts = v2["paperTexts"] as JsonObject ?? new JsonObject();
        _paperTexts = paperTexts;

        // Lim and Range read _limits, and Enum reads _enums, so these calls must stay after the
        // field assignments above.
        CodesMax = Lim("codes", 3);
        CodeValueChars = Lim("codeValueChars", 300);
        CodeCaptionChars = Lim("codeCaptionChars", 120);
        CodeCaptionLines = Lim("codeCaptionLines", 2);
        QrChars = Lim("qrChars", 300);
        Code128Chars = Lim("code128Chars", 30);
        Code39Chars = Lim("code39Chars", 30);
        DatamatrixChars = Lim("datamatrixChars", 300);
        // Each bound falls back on its own: a "feedTop" object holding only "max": 8 gives (0, 8).
        FeedTop = Range("feedTop", 0, 12);
        PrepLead = Range("prepLead", 0, 240);

        CodeKind = Enum("codeKind");
        CodeSize = Enum("codeSize");
        Align = Enum("align");
        Cut = Enum("cut");
        PayMethods = Enum("payMethods");
        KitchenSort = Enum("kitchenSort");
        KitchenSplit = Enum("kitchenSplit");
        KitchenChanges = Enum("kitchenChanges");
        KitchenModifiers = Enum("kitchenModifiers");

        KitchenToday = v2["kitchenToday"] as JsonObject ?? new JsonObject();

        var codes = v2["codes"] as JsonObject ?? new JsonObject();
        var mod = new Dictionary<string, int>(StringComparer.Ordinal);
        // Entries whose value PosPrintDocs.NumOf does not turn into a number are skipped rather
        // than defaulted.
        if (codes["qrModule"] is JsonObject qrModule)
            foreach (var (k, n) in qrModule)
                if (PosPrintDocs.NumOf(n) is { } v)
                    mod[k] = (int)v;
        QrModule = mod;

        var forbidden = codes["forbiddenVars"] as JsonArray ?? new JsonArray();
        // Names that StrOf does not return as strings are dropped by OfType, and duplicates
        // collapse into one set entry.
        ForbiddenVars = new HashSet<string>(forbidden.Select(PosPrintDocs.StrOf).OfType<string>(), StringComparer.Ordinal);

        // Falls back to "[line]" when "markup" or its "rule" entry is absent or not a string.
        MarkupRule = PosPrintDocs.StrOf((v2["markup"] as JsonObject)?["rule"]) ?? "[line]";

        foreach (var d in root["docs"] as JsonArray ?? new JsonArray())
        {
            // Entries that are not objects or have no string kind are skipped; a repeated kind
            // overwrites the earlier entry.
            if (d is not JsonObject o || PosPrintDocs.StrOf(o["kind"]) is not { } kind)
                continue;
            if (o["v2"] is not JsonObject v)
            {
                _docs[kind] = PrintDocV2Def.Empty;
                continue;
            }

            var caps = v["caps"] as JsonArray ?? new JsonArray();
            var capsSet = new HashSet<string>((caps.Select(PosPrintDocs.StrOf).OfType<string>()), StringComparer.Ordinal);
            var blocks = new List<PrintDocV2BlockDef>();
            foreach (var b in v["blocks"] as JsonArray ?? new JsonArray())
            {
                // Blocks without a string id are dropped, and the remaining blocks keep their
                // array order.
                if (b is not JsonObject bo || PosPrintDocs.StrOf(bo["id"]) is not { } id)
                    continue;
                blocks.Add(new PrintDocV2BlockDef(id, PosPrintDocs.BoolOf(bo["default"])));
            }

            _docs[kind] = new PrintDocV2Def(capsSet, blocks);
        }
    }

    /// <summary>
    /// Falls back to d when the key is absent or not numeric, so a missing "codes" limit gives 3.
    /// </summary>
    private int Lim(string k, int d) => PosPrintDocs.NumOf(_limits[k]) is { } v ? (int)v : d;

    private (int Min, int Max) Range(string k, int min, int max)
    {
        var a = _limits[k] as JsonObject;
        var lo = PosPrintDocs.NumOf(a?["min"]) is { } miN ? (int)miN : min;
        var hi = PosPrintDocs.NumOf(a?["max"]) is { } maX ? (int)maX : max;
        return (lo, hi);
    }

    /// <summary>
    /// Returns a new list on each call, and an unknown name yields an empty list.
    /// </summary>
    public IReadOnlyList<string> Enum(string name)
    {
        var list = new List<string>();
        if (_enums[name] is JsonArray arr)
            list.AddRange(arr.Select(PosPrintDocs.StrOf).OfType<string>());
        return list;
    }

    public int CodesMax { get; }
    public int CodeValueChars { get; }
    public int CodeCaptionChars { get; }
    public int CodeCaptionLines { get; }
    public int QrChars { get; }
    public int Code128Chars { get; }
    public int Code39Chars { get; }
    public int DatamatrixChars { get; }
    public (int Min, int Max) FeedTop { get; }
    public (int Min, int Max) PrepLead { get; }

    public IReadOnlyList<string> CodeKind { get; }
    public IReadOnlyList<string> CodeSize { get; }
    public IReadOnlyList<string> Align { get; }
    public IReadOnlyList<string> Cut { get; }
    public IReadOnlyList<string> PayMethods { get; }
    public IReadOnlyList<string> KitchenSort { get; }
    public IReadOnlyList<string> KitchenSplit { get; }
    public IReadOnlyList<string> KitchenChanges { get; }
    public IReadOnlyList<string> KitchenModifiers { get; }

    public JsonObject KitchenToday { get; }

    public IReadOnlyDictionary<string, int> QrModule { get; }
    public IReadOnlySet<string> ForbiddenVars { get; }
    public string MarkupRule { get; }

    public string PaperText(string key, string locale)
    {
        // An unknown key returns an empty string; a missing language is passed as "" before
        // PrintDocText.For picks by locale.
        if (_paperTexts[key] is not JsonObject o)
            return "";
        var en = PosPrintDocs.StrOf(o["en"]) ?? "";
        var ru = PosPrintDocs.StrOf(o["ru"]) ?? "";
        var ka = PosPrintDocs.StrOf(o["ka"]) ?? "";
        return new PrintDocText(PosPrintDocs.StrOf(o["key"]) ?? "", en, ru, ka).For(locale);
    }

    /// <summary>
    /// Lookup is ordinal and case-sensitive, so "Receipt" and "receipt" are different kinds.
    /// </summary>
    public PrintDocV2Def Def(string kind) => _docs.TryGetValue(kind, out var d) ? d : PrintDocV2Def.Empty;
}
