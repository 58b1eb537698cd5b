/*
 * Turns a JSON layout document into an immutable label layout record, from caller-supplied text or
 * from an embedded assembly resource that is parsed once and cached. Parse reaches nested block
 * objects through Obj and reads each scalar through small readers (Str, Num, Int, Bool, Strings).
 * Those readers return null or an empty list on a missing or mistyped value, so every field can
 * fall back to a default with ??. Template switches get one entry per LabelTemplate enum value via
 * FieldsOf. Preset and Fields then serve lookups on the finished record.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Garvora.Print.Label;

namespace Garvora.Print.Spec;

/// <summary>
/// 标签板式规格(声明式). 描述"一张标签长什么样";与设计态编辑器 (VisualLayout) /
/// 运行态光栅化 (LabelBitmap) / ESC/POS 打印 (LabelPrinter) 共享, JSON →
/// Document 永远走同一条代码路径 (单源版式). 字段语义、默认值与 src/types/print-layout.ts
/// 逐一镜像 — 跨包会合点 layout-spec.json 一处维护, 两端按序消费不漂移。
///
/// 运行模型: 内容"单列按序流式堆叠" (名 · 属性 · 价 · 条码 · QR · 脚), 整体垂直居中,
/// 不足最小打印高度自动抬高并向打印机上报; 字号/行距等参数来自 JSON, 不写死常量。
/// </summary>
public sealed record LabelLayoutSpec(
    int Version,
    IReadOnlyList<LabelLayoutSpec.SizePreset> SizePresets,
    IReadOnlyDictionary<LabelTemplate, LabelFields> Templates,
    double PaddingMm,
    LabelLayoutSpec.TextBlock Name,
    LabelLayoutSpec.JoinBlock Meta,
    LabelLayoutSpec.PriceBlock Price,
    LabelLayoutSpec.BarcodeBlock Barcode,
    LabelLayoutSpec.QrBlock Qr,
    LabelLayoutSpec.FootBlock Foot,
    IReadOnlyList<string> Order)
{
    /// <summary>程序集内嵌资源名。</summary>
    public const string ResourceName = "Garvora.Print.layout-spec.json";

    /// <summary>整卷范本预设 (图标 + w×h (mm)); 顺序 = 设计态展示/换算展示顺序。</summary>
    public sealed record SizePreset(string Id, string Label, double WMm, double HMm);

    /// <summary>文本块: 字号随标签尺寸等比, 超出块高则等比缩小, 再不行只画能容下的行。</summary>
    public sealed record TextBlock(double FontMm, bool Bold, double LineHeight, double MaxHeightMm);

    /// <summary>属性串 = Fields 逐个出现 (有值) 的项以 Join 串连在一行, 字号随标签尺寸等比。</summary>
    public sealed record JoinBlock(IReadOnlyList<string> Fields, string Join, double FontMm);

    /// <summary>价格块: 整数超大 + 单独 2 号半角角标, 左右略内缩避免边缘单薄。</summary>
    public sealed record PriceBlock(
        double FontMm, bool Bold, double LineHeight, double MarginMm, string MarkText, double MarkFontMm);

    /// <summary>条码块: 两侧内缩 → HRI 文本 → 条码(模块数上限) → HRI 文本。</summary>
    public sealed record BarcodeBlock(
        double MarginMm, double HriFontMm, double BarHeightMm, int MaxModuleDots);

    /// <summary>二维码块: 边长 = min(块可用宽左右各内缩 MarginMm, HeightMm) 取整, 保证放得下。</summary>
    public sealed record QrBlock(double HeightMm, double MarginMm);

    /// <summary>脚块: 固定四项串连 (Join) + 单独 2 号半角对象属性 ("有效期:" + 日期)。</summary>
    public sealed record FootBlock(
        IReadOnlyList<string> Fields, string Join, string ExpiryPrefix, double FontMm, double MarginTopMm);

    /// <summary>
    /// The first Bundled call reads and parses the resource, and later calls reuse the result; with
    /// Lazy's default mode a factory exception is cached and rethrown on every later access.
    /// </summary>
    private static readonly Lazy<LabelLayoutSpec> BundledSpec =
        new(() => Parse(BundledText()));

    /// <summary>
    /// Ids are compared ordinally and case-sensitively; if the JSON repeats an id, the earlier
    /// preset wins, and an unknown id gives null.
    /// </summary>
    public SizePreset? Preset(string id) => SizePresets.FirstOrDefault(p => p.Id == id);

    /// <summary>渲染种类的字段开关; 未配置的种类取默认开关。</summary>
    public LabelFields Fields(LabelTemplate template)
        => Templates.TryGetValue(template, out var fields) ? fields : new LabelFields();

    /// <summary>宿主内置规格 (与 TS 端 @label/print-layout DEFAULT_LAYOUT_SPEC 等值的消费端内嵌资源)。</summary>
    public static LabelLayoutSpec Bundled() => BundledSpec.Value;

    /// <summary>内嵌源文本。</summary>
    public static string BundledText()
    {
        using Stream stream = typeof(LabelLayoutSpec).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException("resource " + ResourceName + " is missing");
        // StreamReader's default decoding is UTF-8 with byte-order-mark detection; the reader and
        // the resource stream are disposed in reverse order on return.
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// 解析 JSON → 规格。缺失 / 不可解析的字段取固定默认值 (块对象整块缺失时块内字段全部取默认值)。
    /// 宽松: 未知字段静默忽略。
    /// 默认值与两端 src/types/print-layout.ts 的 parseLayoutSpec 逐一镜像。
    /// </summary>
    public static LabelLayoutSpec Parse(string text)
    {
        using JsonDocument document = JsonDocument.Parse(text);
        // Malformed text throws JsonException here; every value below is copied into strings and
        // numbers before the document is disposed.
        JsonElement root = document.RootElement;

        // If "blocks" is absent or not an object, this is null and every block lookup below is
        // null too, so all block fields take their defaults.
        JsonElement? blocks = Obj(root, "blocks");
        JsonElement? name = Obj(blocks, "name");
        JsonElement? meta = Obj(blocks, "meta");
        JsonElement? price = Obj(blocks, "price");
        JsonElement? barcode = Obj(blocks, "barcode");
        JsonElement? qr = Obj(blocks, "qr");
        JsonElement? foot = Obj(blocks, "foot");
        JsonElement? templates = Obj(root, "templates");

        // A preset is kept only if it is an object whose id reads through Str, which also turns a
        // numeric id like 5 into "5"; a missing w or h becomes 0.
        var sizePresets = new List<SizePreset>();
        if (root.TryGetProperty("sizePresets", out JsonElement ps) && ps.ValueKind == JsonValueKind.Array)
            foreach (JsonElement p in ps.EnumerateArray())
                if (p.ValueKind == JsonValueKind.Object && Str(p, "id") is { } pid)
                    sizePresets.Add(new SizePreset(pid, Str(p, "label") ?? "", Num(p, "w") ?? 0, Num(p, "h") ?? 0));

        // Iterating the enum gives every template a map entry keyed by its wire name; a missing or
        // non-object entry yields the default switches.
        var map = new Dictionary<LabelTemplate, LabelFields>();
        foreach (LabelTemplate key in Enum.GetValues<LabelTemplate>())
            map[key] = FieldsOf(templates is { } t &&
                                t.TryGetProperty(LabelWire.Wire(key), out JsonElement e) &&
                                e.ValueKind == JsonValueKind.Object
                ? e
                : null);

        // An order that is missing, not an array or holds no strings falls back to the six-block
        // default; unknown block names are kept as they are.
        List<string> order = Strings(root, "order");

        // Example: {"blocks":{"name":{"fontMm":"4"}}} gives Name.FontMm 4 (string parsed), Bold
        // true, LineHeight 1.1 and MaxHeightMm 8.
        return new LabelLayoutSpec(
            Int(root, "version") ?? 1,
            sizePresets,
            map,
            Num(Obj(root, "box"), "paddingMm") ?? 1.5,
            new TextBlock(
                Num(name, "fontMm") ?? 3.2, Bool(name, "bold") ?? true,
                Num(name, "lineHeight") ?? 1.1, Num(name, "maxHeightMm") ?? 8),
            new JoinBlock(
                Strings(meta, "fields"), Str(meta, "join") ?? " · ", Num(meta, "fontMm") ?? 2.2),
            new PriceBlock(
                Num(price, "fontMm") ?? 6, Bool(price, "bold") ?? true,
                Num(price, "lineHeight") ?? 1.1, Num(price, "marginMm") ?? 0.4,
                Str(price, "markText") ?? "*", Num(price, "markFontMm") ?? 3),
            new BarcodeBlock(
                Num(barcode, "marginMm") ?? 0.4, Num(barcode, "hriFontMm") ?? 2.4,
                Num(barcode, "barHeightMm") ?? 9, Int(barcode, "maxModuleDots") ?? 3),
            new QrBlock(Num(qr, "heightMm") ?? 12, Num(qr, "marginMm") ?? 0.4),
            new FootBlock(
                Strings(foot, "fields"), Str(foot, "join") ?? "  ",
                Str(foot, "expiryPrefix") ?? "", Num(foot, "fontMm") ?? 2.2, Num(foot, "marginTopMm") ?? 0.3),
            order.Count > 0 ? order : ["name", "meta", "price", "barcode", "qr", "foot"]);
    }

    private static LabelFields FieldsOf(JsonElement? o)
    {
        // d supplies the default for each switch, so a key that is absent or not a boolean keeps
        // d's value.
        var d = new LabelFields();
        if (o is not { } j) return d;
        return new LabelFields
        {
            Name = Bool(j, "name") ?? d.Name,
            Barcode = Bool(j, "barcode") ?? d.Barcode,
            BarcodeText = Bool(j, "barcodeText") ?? d.BarcodeText,
            Price = Bool(j, "price") ?? d.Price,
            Unit = Bool(j, "unit") ?? d.Unit,
            Category = Bool(j, "category") ?? d.Category,
            Storage = Bool(j, "storage") ?? d.Storage,
            Expiry = Bool(j, "expiry") ?? d.Expiry,
            PackedDate = Bool(j, "packedDate") ?? d.PackedDate,
            Supplier = Bool(j, "supplier") ?? d.Supplier,
            Qr = Bool(j, "qr") ?? d.Qr,
        };
    }

    /// <summary>
    /// Unlike Prop, this also requires the found value itself to be an object, so blocks given as
    /// arrays or strings count as missing.
    /// </summary>
    private static JsonElement? Obj(JsonElement? o, string k) => o is { ValueKind: JsonValueKind.Object } j
                                                                 && j.TryGetProperty(k, out JsonElement v)
                                                                 && v.ValueKind == JsonValueKind.Object
        ? v
        : null;

    /// <summary>
    /// Any value kind is returned, JSON null included; each caller then filters by kind.
    /// </summary>
    private static JsonElement? Prop(JsonElement? o, string k) =>
        o is { ValueKind: JsonValueKind.Object } j && j.TryGetProperty(k, out JsonElement v) ? v : null;

    /// <summary>
    /// Numbers and booleans come back as their raw JSON text, so 1.50 gives "1.50" and true gives
    /// "true"; null, objects and arrays give null.
    /// </summary>
    private static string? Str(JsonElement? o, string k) => Prop(o, k) is { } v
        ? v.ValueKind switch
        {
            JsonValueKind.String => v.GetString(),
            JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => v.GetRawText(),
            _ => null
        }
        : null;

    /// <summary>
    /// Example: 2.4 or "2.4" both give 2.4, while "2,4" fails the invariant-culture parse and gives
    /// null.
    /// </summary>
    private static double? Num(JsonElement? o, string k)
    {
        if (Prop(o, k) is not { } v) return null;
        if (v.ValueKind == JsonValueKind.Number) return v.GetDouble();
        return v.ValueKind == JsonValueKind.String &&
               double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double d)
            ? d
            : null;
    }

    private static int? Int(JsonElement? o, string k)
    {
        if (Prop(o, k) is not { } v) return null;
        // A number that is fractional or outside Int32 range gives null here and is not retried as
        // a string.
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int n)) return n;
        return v.ValueKind == JsonValueKind.String &&
               int.TryParse(v.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int m)
            ? m
            : null;
    }

    /// <summary>
    /// Only JSON booleans and the exact lowercase strings "true" and "false" count; "True", 1 or
    /// null give null, which leaves the default in place.
    /// </summary>
    private static bool? Bool(JsonElement? o, string k) => Prop(o, k) is not { } v
        ? null
        : v.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String => v.GetString() switch
            {
                "true" => true,
                "false" => false,
                _ => null
            },
            _ => null
        };

    private static List<string> Strings(JsonElement? o, string k)
    {
        var list = new List<string>();
        // Array order is preserved and non-string elements are skipped, so ["name", 3, "qr"]
        // yields name and qr.
        if (Prop(o, k) is { ValueKind: JsonValueKind.Array } a)
            foreach (JsonElement e in a.EnumerateArray())
                if (e.ValueKind == JsonValueKind.String) list.Add(e.GetString() ?? "");
        // The result is never null; a missing or non-array key gives an empty list.
        return list;
    }
}
