/*
 * Loads the print-document catalog from an embedded JSON resource and parses it into typed limits,
 * enums and per-document definitions. The raw root is kept so that PartSize and V2 can be built
 * from it lazily. Parse throws InvalidDataException when "limits", "enums", "defaults", a nested
 * limits object or a required integer is absent, while missing arrays are read as empty. Current
 * parses the shared instance on first use. Use overrides that instance for the current async flow,
 * and disposing its result restores whatever override was in place before.
 */
using System.Collections.Frozen;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Print;

/// <summary>
/// Каталог печатных документов из встроенного ресурса <c>print-docs.json</c>.
/// Доступ из любого потока — через <see cref="Current"/> (см. <see cref="Use"/> для
/// явной подмены в текущем асинхронном потоке выполнения).
/// </summary>
public sealed class PosPrintDocCatalog
{
    public const string ResourceName = "Garvora.Pos.print-docs.json";

    public required JsonObject Root { get; init; }
    public required int Version { get; init; }
    public required PrintDocsLimits Limits { get; init; }
    public required PrintDocsEnums Enums { get; init; }
    public required JsonObject Defaults { get; init; }
    private IReadOnlyList<string>? _partSize;

    /// <summary>
    /// Read from Root.enums.partSize on first access and cached. The list is empty when "enums" is
    /// not a JSON object.
    /// </summary>
    public IReadOnlyList<string> PartSize => _partSize ??= Root["enums"] is JsonObject e
        ? Strs(e, "partSize")
        : [];
    public required IReadOnlyList<PrintDocDef> Docs { get; init; }

    private PrintDocsV2Catalog? _v2;
    /// <summary>
    /// Built from the same Root on first access and then reused.
    /// </summary>
    public PrintDocsV2Catalog V2 => _v2 ??= new PrintDocsV2Catalog(Root);

    /// <summary>
    /// Throws InvalidOperationException when the assembly has no resource named ResourceName.
    /// </summary>
    public static string LoadResourceText()
    {
        using var s = typeof(PosPrintDocCatalog).Assembly.GetManifestResourceStream(ResourceName)
                      ?? throw new InvalidOperationException("нет ресурса " + ResourceName);
        using var r = new StreamReader(s);
        return r.ReadToEnd();
    }

    /// <summary>
    /// Returns null for a null kind and for any kind not in _byKind. The match is ordinal, so it is
    /// case-sensitive.
    /// </summary>
    public PrintDocDef? Def(string? kind) =>
        kind is null || !_byKind.TryGetValue(kind, out var d) ? null : d;

    /// <summary>
    /// Starts empty, so an instance not built by Parse answers null for every kind. Parse replaces
    /// it with a map keyed by Kind.
    /// </summary>
    private FrozenDictionary<string, PrintDocDef> _byKind =
        FrozenDictionary<string, PrintDocDef>.Empty;

    /// <summary>
    /// Builds a new list on each call, in the same order as Docs.
    /// </summary>
    public IReadOnlyList<string> Kinds => [.. Docs.Select(d => d.Kind)];

    /// <summary>
    /// A null or empty vertical returns Docs itself. Otherwise a doc is kept when AllVerticals is
    /// set or its Verticals contain the value.
    /// </summary>
    public IReadOnlyList<PrintDocDef> ForVertical(string? vertical) =>
        string.IsNullOrEmpty(vertical)
            ? Docs
            : [.. Docs.Where(d => d.AllVerticals || d.Verticals.Contains(vertical))];

    public static PosPrintDocCatalog Parse(string text)
    {
        // Malformed JSON fails in JsonNode.Parse itself. Valid JSON whose top level is not an
        // object gets the InvalidDataException.
        var root = JsonNode.Parse(text) as JsonObject
                   ?? throw new InvalidDataException("print-docs.json: не объект");
        var limits = Obj(root, "limits");
        var enums = Obj(root, "enums");
        // The argument order must match the PrintDocsLimits constructor. "copies" and "paperChars"
        // must be objects. "feedBottom" is optional: without it the range is 0 to 12.
        var docLimits = new PrintDocsLimits(
            Int(limits, "docs"), Int(limits, "images"), Int(limits, "imageW"),
            Int(limits, "imageH"), Int(limits, "imageB64"), Int(limits, "textChars"),
            Int(limits, "textLines"), Int(Obj(limits, "copies"), "min"),
            Int(Obj(limits, "copies"), "max"), Int(limits, "workspaces"),
            Int(limits, "devices"),
            [.. Arr(limits, "paperWidths").Select(n => (int)PosPrintDocs.NumberOf(n!.AsValue()))],
            Int(Obj(limits, "paperChars"), "min"), Int(Obj(limits, "paperChars"), "max"),
            limits["feedBottom"] is JsonObject fb ? Int(fb, "min") : 0,
            limits["feedBottom"] is JsonObject fb2 ? Int(fb2, "max") : 12);
        // Missing enum arrays give empty lists. Strs drops non-string entries, so ["a", 1] yields
        // ["a"].
        var docEnums = new PrintDocsEnums(
            Strs(enums, "printerMode"), Strs(enums, "fontSize"), Strs(enums, "itemsSize"), Strs(enums, "fontFace"),
            [.. Arr(enums, "rotate").Select(n => (int)PosPrintDocs.NumberOf(n!.AsValue()))],
            Strs(enums, "channels"), Strs(enums, "langPrimary"), Strs(enums, "langSecond"),
            Strs(enums, "imageRef"));
        var docs = new List<PrintDocDef>();
        // Entries of "docs" that are not JSON objects are skipped silently.
        foreach (var item in Arr(root, "docs"))
        {
            if (item is not JsonObject o) continue;
            var blocks = new List<PrintDocBlockDef>();
            // A block is on by default only for the JSON literal true. The string "true" or the
            // number 1 counts as false.
            if (o["blocks"] is JsonArray barr)
                foreach (var b in barr.OfType<JsonObject>())
                    blocks.Add(new PrintDocBlockDef(
                        Str(b, "id")!,
                        b["default"] is JsonValue bd
                        && bd.GetValueKind() == JsonValueKind.True,
                        Str(b, "legacy")!,
                        Text(b["title"])));
            // Only string values are copied into the legacy map, and non-string entries are
            // ignored.
            var legacy = new Dictionary<string, string>(StringComparer.Ordinal);
            if (o["legacy"] is JsonObject leg)
                foreach (var kv in leg)
                    if (kv.Value is JsonValue jv
                        && jv.GetValueKind() == JsonValueKind.String)
                        legacy[kv.Key] = jv.GetValue<string>();
            // Missing fields fall back to the defaults given here: status "planned", role
            // "receipt_printer", routing "role". Any fiscalPrinter other than "stamped", including
            // a missing one, becomes "never". A missing verticals array gives null, and null
            // entries inside it become "".
            docs.Add(new PrintDocDef(
                Str(o, "kind")!,
                Str(o, "group")!,
                Str(o, "status") ?? "planned",
                Str(o, "task")!,
                Text(o["title"]),
                Text(o["hint"]),
                o["verticals"] is JsonArray va
                    ? [.. va.Select(x => x?.GetValue<string>() ?? "")]
                    : null,
                Str(o, "role") ?? "receipt_printer",
                Str(o, "routing") ?? "role",
                o["money"] is JsonValue money
                && money.GetValueKind() == JsonValueKind.True,
                o["pii"] is JsonValue pii
                && pii.GetValueKind() == JsonValueKind.True,
                Strs(o, "caps").ToFrozenSet(StringComparer.Ordinal), blocks,
                Strs(o, "auto"), legacy, Str(o, "sample"),
                Str(o, "fiscalPrinter") == "stamped" ? "stamped" : "never",
                Str(o, "fiscalLabel")));
        }
        // _byKind can be set here because the initializer runs inside the class that owns the
        // private field.
        return new PosPrintDocCatalog
        {
            Root = root,
            Version = Int(root, "version"),
            Limits = docLimits,
            Enums = docEnums,
            Defaults = Obj(root, "defaults"),
            Docs = docs,
            _byKind = docs.ToFrozenDictionary(d => d.Kind, StringComparer.Ordinal),
        };
    }

    /// <summary>
    /// Obj fails hard on a missing or non-object key. Arr quietly returns an empty array instead.
    /// </summary>
    private static JsonObject Obj(JsonObject o, string k) =>
        o[k] as JsonObject ?? throw new InvalidDataException("print-docs.json: нет " + k);
    private static JsonArray Arr(JsonObject o, string k) => o[k] as JsonArray ?? [];
    /// <summary>
    /// Requires a JSON number. The value goes through PosPrintDocs.NumberOf and is then cast to
    /// int.
    /// </summary>
    private static int Int(JsonObject o, string k) =>
        o[k] is JsonValue v && v.GetValueKind() == JsonValueKind.Number
            ? (int)PosPrintDocs.NumberOf(v)
            : throw new InvalidDataException("print-docs.json: нет " + k);
    /// <summary>
    /// Returns null for a missing key and for any non-string value.
    /// </summary>
    private static string? Str(JsonObject o, string k) =>
        o[k] is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;
    private static IReadOnlyList<string> Strs(JsonObject o, string k) =>
        [.. Arr(o, k).OfType<JsonValue>()
            .Where(v => v.GetValueKind() == JsonValueKind.String)
            .Select(v => v.GetValue<string>())];
    /// <summary>
    /// A missing or non-object node, or any missing language field, yields empty strings rather
    /// than null.
    /// </summary>
    private static PrintDocText Text(JsonNode? n) =>
        n is JsonObject o
            ? new PrintDocText(Str(o, "key") ?? "", Str(o, "en") ?? "",
                Str(o, "ru") ?? "", Str(o, "ka") ?? "")
            : new PrintDocText("", "", "", "");

    /// <summary>Неизменяемый встроенный каталог, общий для всего процесса.</summary>
    private static readonly Lazy<PosPrintDocCatalog> Shared =
        new(() => Parse(LoadResourceText()));

    /// <summary>Переопределение каталога в текущем асинхронном потоке выполнения.</summary>
    private static readonly AsyncLocal<PosPrintDocCatalog?> ScopeCatalog = new();

    /// <summary>
    /// An async-local override wins. Otherwise the shared Lazy is used; it parses once and, in its
    /// default mode, also caches a parse exception.
    /// </summary>
    public static PosPrintDocCatalog Current => ScopeCatalog.Value ?? Shared.Value;

    /// <summary>
    /// Подменяет каталог в текущем асинхронном потоке выполнения; Dispose
    /// возвращает прежнее значение. Общий встроенный каталог не меняется.
    /// </summary>
    public static IDisposable Use(PosPrintDocCatalog catalog)
    {
        // Saves the previous override so that Restore can put back exactly that value, which may
        // be null.
        var prev = ScopeCatalog.Value;
        ScopeCatalog.Value = catalog;
        return new Restore(prev);
    }

    /// <summary>
    /// Nested Use scopes should be disposed innermost first, since each one restores only the value
    /// it saw.
    /// </summary>
    private sealed class Restore(PosPrintDocCatalog? prev) : IDisposable
    {
        public void Dispose() => ScopeCatalog.Value = prev;
    }
}
